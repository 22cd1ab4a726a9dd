// The stand-in for the school's web API (stubs/Api): a small working replacement, not canned replies. It
// reads its school from dados.json and computes every answer from that data and the request: logins issue
// tokens, lists are filtered by student, phase and page, counts are counted, messages sent are stored, read
// marks kept with their time and arrival notices recorded. It logs one line per request.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Api
{
    public class Escola
    {
        readonly JObject dados;
        readonly Dictionary<string, JObject> tokens = new Dictionary<string, JObject>();
        readonly Dictionary<string, JArray> mensagens = new Dictionary<string, JArray>();
        readonly Dictionary<string, (string latitude, string longitude, bool ativo)> chegando = new Dictionary<string, (string, string, bool)>();
        readonly Proxy proxy;
        int proximaMensagem;

        /// <summary>Where the one line per request goes.</summary>
        public Action<string> Log = Console.WriteLine;

        public Escola()
        {
            dados = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "dados.json")));
            foreach (var aluno in Alunos())
                mensagens[(string)aluno["codigo"]] = (JArray)aluno["mensagens"].DeepClone();
            proximaMensagem = mensagens.Values.SelectMany(m => m).Select(m => (int)m["idMensagem"]).DefaultIfEmpty(0).Max() + 1;
            proxy = new Proxy(Answer);
        }

        /// <summary>Starts listening and points every HttpClient of this process at it.</summary>
        public Escola Start()
        {
            proxy.Start();
            System.Net.Http.HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + proxy.Port);
            return this;
        }

        public int Pending => proxy.Pending;

        IEnumerable<JObject> Alunos() => dados["alunos"].Cast<JObject>();

        JObject Aluno(string codigo) => Alunos().FirstOrDefault(a => (string)a["codigo"] == codigo);

        JObject Familia(string codigoAluno) => dados["familias"].Cast<JObject>().FirstOrDefault(f => f["alunos"].Any(c => (string)c == codigoAluno));

        /// <summary>The asked student, when the token's family has it.</summary>
        JObject AlunoDoToken(JObject familia, string codigo) =>
            familia != null && familia["alunos"].Any(c => (string)c == codigo) ? Aluno(codigo) : null;

        static string Agora() => DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);

        // ----- what a test may call to reach a branch (nothing in a normal run does)

        /// <summary>Every session ends: each token is unknown from now on.</summary>
        public void EsquecerTokens()
        {
            lock (this)
                tokens.Clear();
        }

        /// <summary>A teacher writes to the family of the student.</summary>
        public int ProfessorEnvia(string codigoAluno, string codDis, string texto)
        {
            lock (this)
            {
                var id = proximaMensagem++;
                mensagens[codigoAluno].Add(new JObject { ["idMensagem"] = id, ["codDis"] = codDis, ["deProfessor"] = true, ["mensagem"] = texto, ["dataHora"] = Agora(), ["lido"] = "" });
                return id;
            }
        }

        /// <summary>The teacher reads what the family sent on that subject.</summary>
        public void ProfessorLe(string codigoAluno, string codDis)
        {
            lock (this)
                foreach (var m in mensagens[codigoAluno].Where(m => (string)m["codDis"] == codDis && !(bool)m["deProfessor"] && (string)m["lido"] == ""))
                    m["lido"] = Agora();
        }

        /// <summary>The last position sent for the student, and whether the notice is on.</summary>
        public (string latitude, string longitude, bool ativo)? Chegando(string codigoAluno)
        {
            lock (this)
                return chegando.TryGetValue(codigoAluno, out var c) ? c : ((string, string, bool)?)null;
        }

        // ----- the API

        (int status, string body) Answer(Uri url)
        {
            var partes = url.AbsolutePath.Trim('/').Split('/').Skip(1).Select(p => p.ToLowerInvariant()).ToList();
            if (partes.LastOrDefault() == "json")
                partes.RemoveAt(partes.Count - 1);
            var rota = string.Join("/", partes);
            var q = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var par in url.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = par.Split('=', 2);
                q[kv[0]] = Uri.UnescapeDataString(kv.Length > 1 ? kv[1] : "");
            }
            JToken resposta;
            lock (this)
                resposta = Responder(rota, q);
            Log("api " + url.Scheme + "://" + url.Host + url.AbsolutePath + (resposta == null ? ": 404" : ""));
            return resposta == null ? (404, "{}") : (200, resposta.ToString(Newtonsoft.Json.Formatting.None));
        }

        JToken Responder(string rota, Dictionary<string, string> q)
        {
            string P(string nome) => q.TryGetValue(nome, out var v) ? v : "";
            tokens.TryGetValue(P("token"), out var familia);
            var aluno = AlunoDoToken(familia, P("codigo"));
            var invalidoLista = new JArray(new JObject { ["tokenValido"] = "False" });
            var invalidoObjeto = new JObject { ["tokenValido"] = "False" };
            var invalidoMensagens = new JObject { ["resultado"] = new JObject { ["retorno"] = "False" }, ["lista"] = new JArray() };

            switch (rota)
            {
                case "aluno/loginget":
                {
                    var login = Familia(P("login"));
                    if (P("escola") != (string)dados["escola"] || login == null || (string)login["senha"] != P("senha"))
                        return new JObject { ["token"] = "", ["autenticado"] = false };
                    var token = Guid.NewGuid().ToString("N");
                    tokens[token] = login;
                    return new JObject { ["token"] = token, ["autenticado"] = true };
                }
                case "aluno/lista":
                    if (familia == null) return invalidoLista;
                    return new JArray(familia["alunos"].Select(c => Aluno((string)c)).Select(a => new JObject
                    {
                        ["tokenValido"] = "True", ["escola"] = dados["escola"], ["nome"] = a["nome"], ["codigo"] = a["codigo"], ["curso"] = a["curso"], ["nomeCurso"] = a["nomeCurso"],
                        ["etapa"] = a["etapa"], ["turma"] = a["turma"], ["nomeTurma"] = a["nomeTurma"], ["encryptURL"] = a["encryptURL"]
                    }));
                case "aluno/acessos":
                    if (familia == null) return invalidoLista;
                    if (aluno == null) return null;
                    return new JArray(((JObject)aluno["acessos"]).Properties().Select(p => new JObject { ["tokenValido"] = "True", ["acesso"] = p.Name, ["permissao"] = p.Value }));
                case "aluno/avisocomunicados":
                    if (familia == null) return invalidoObjeto;
                    return new JObject { ["tokenValido"] = "True", ["qtde"] = (aluno?["ocorrencias"].Count(o => (string)o["lida"] != "True") ?? 0).ToString() };
                case "aluno/aulas":
                    if (familia == null) return invalidoLista;
                    return Pagina(aluno?["aulas"], q, new JObject { ["data"] = "", ["disciplina"] = "", ["faltas"] = "", ["conteudo"] = "", ["tarefa"] = "" });
                case "aluno/ocorrencias":
                    if (familia == null) return invalidoLista;
                    return Pagina(aluno?["ocorrencias"], q, new JObject { ["data"] = "", ["titulo"] = "", ["url"] = "", ["lida"] = "" });
                case "aluno/comunicados":
                    if (familia == null) return invalidoLista;
                    return Pagina(aluno?["comunicados"], q, new JObject { ["data"] = "", ["titulo"] = "", ["url"] = "" });
                case "aluno/salavirtual":
                    if (familia == null) return invalidoLista;
                    return Pagina(aluno?["salaVirtual"], q, new JObject { ["dataPublicacao"] = "", ["titulo"] = "", ["nomeDisciplina"] = "", ["url"] = "", ["prazo"] = "" });
                case "aluno/financeiro":
                    if (familia == null) return invalidoLista;
                    return aluno?["financeiro"] ?? new JArray();
                case "aluno/notasparciais":
                {
                    if (familia == null) return new JObject { ["tokenValido"] = "False", ["fases"] = new JArray(), ["disciplinas"] = new JArray() };
                    var notas = aluno?["notas"];
                    return new JObject
                    {
                        ["tokenValido"] = "True",
                        ["fases"] = notas?["fases"] ?? new JArray(),
                        ["disciplinas"] = notas?["porFase"]?[P("fase")] ?? new JArray(),
                        ["mensagem"] = notas?["mensagem"] ?? "Não existem informações para esta fase"
                    };
                }
                case "aluno/boletim":
                {
                    if (familia == null) return new JObject { ["tokenValido"] = "False", ["fases"] = new JArray(), ["componentes"] = new JArray(), ["disciplinas"] = new JArray() };
                    var boletim = aluno?["boletim"];
                    var resposta = new JObject { ["tokenValido"] = "True", ["fases"] = boletim?["fases"] ?? new JArray() };
                    if (P("fase") == "")
                        return resposta;
                    resposta["componentes"] = boletim?["componentes"] ?? new JArray();
                    resposta["disciplinas"] = new JArray((boletim?["porFase"]?[P("fase")] ?? new JArray()).Select(d => new JObject
                    {
                        ["descricao"] = d["descricao"],
                        ["valores"] = new JArray(d["valores"].Select(v => new JObject { ["valor"] = v }))
                    }));
                    return resposta;
                }
                case "aluno/estouchegando":
                {
                    if (familia == null) return invalidoObjeto;
                    var ativo = P("ativo") == "1";
                    var codigos = ativo ? new[] { P("codigo") } : familia["alunos"].Select(c => (string)c).ToArray();
                    foreach (var codigo in codigos.Where(c => AlunoDoToken(familia, c) != null))
                        chegando[codigo] = (P("latitude"), P("longitude"), ativo);
                    Log("api estou chegando: " + (ativo ? P("codigo") + " em " + P("latitude") + "," + P("longitude") : "fim para " + string.Join(",", codigos)));
                    return new JObject { ["tokenValido"] = "True", ["retorno"] = "True" };
                }
                case "questionario/dadosquestionario":
                {
                    if (familia == null) return invalidoLista;
                    var questionario = AlunoDoToken(familia, P("aluno"))?["questionario"];
                    if (questionario == null || questionario.Type == JTokenType.Null) return new JArray();
                    return new JArray(questionario["blocos"].Select(b => new JObject
                    {
                        ["tokenValido"] = "True", ["titulo"] = questionario["titulo"], ["descricao"] = questionario["descricao"], ["idQuestionario"] = questionario["idQuestionario"],
                        ["indPeriodo"] = questionario["indPeriodo"], ["fases"] = questionario["fases"], ["indImagem"] = b["indImagem"], ["textoResp"] = b["textoResp"],
                        ["idBloco"] = b["idBloco"], ["tituloBloco"] = b["tituloBloco"], ["descricaoBloco"] = b["descricaoBloco"], ["indDivisao"] = b["indDivisao"]
                    }));
                }
                case "questionario/questoes":
                {
                    if (familia == null) return invalidoLista;
                    var questionario = aluno?["questionario"];
                    if (questionario == null || questionario.Type == JTokenType.Null || (string)questionario["idQuestionario"] != P("idQuestionario")) return new JArray();
                    return new JArray(questionario["questoes"].Where(x => (string)x["idBloco"] == P("idBloco") && (string)x["relativoID"] == P("relativo")).Select(x => new JObject
                    {
                        ["tokenValido"] = "True", ["idQuestao"] = x["idQuestao"], ["idBloco"] = x["idBloco"], ["titulo"] = x["titulo"], ["descricao"] = x["descricao"],
                        ["indDivisao"] = x["indDivisao"], ["relativoID"] = x["relativoID"],
                        ["tituloResp"] = (string)x["respostas"][P("fase")]?["texto"] ?? "",
                        ["imagemResp"] = (string)x["respostas"][P("fase")]?["imagem"] ?? ""
                    }));
                }
                case "mensagens/listarnotificacoes":
                    if (familia == null) return invalidoMensagens;
                    return new JObject
                    {
                        ["resultado"] = new JObject { ["retorno"] = "True" },
                        ["lista"] = new JArray(
                            new JObject { ["tipo"] = "ATV", ["urlImagem"] = "atividades.png", ["descricao"] = "Atividades", ["qtde"] = ((int?)aluno?["atividades"] ?? 0).ToString() },
                            new JObject { ["tipo"] = "MSG", ["urlImagem"] = "mensagens.png", ["descricao"] = "Mensagens", ["qtde"] = (aluno == null ? 0 : NaoLidas(aluno, null)).ToString() })
                    };
                case "mensagens/listardisciplinas":
                    if (familia == null) return invalidoMensagens;
                    return new JObject
                    {
                        ["resultado"] = new JObject { ["retorno"] = "True" },
                        ["lista"] = new JArray((aluno?["professores"] ?? new JArray()).Select(p => new JObject
                        {
                            ["idProfessor"] = p["idProfessor"], ["idUsuario"] = familia["idUsuario"], ["etapa"] = aluno["etapa"], ["turma"] = aluno["turma"],
                            ["codDis"] = p["codDis"], ["subDis"] = p["subDis"], ["professor_nome"] = p["nome"], ["professor_sexo"] = p["sexo"],
                            ["disciplina_nome"] = p["disciplina"], ["qtde"] = NaoLidas(aluno, (string)p["codDis"]).ToString(),
                            ["dataHora"] = Conversa(aluno, (string)p["codDis"]).Select(m => m["dataHora"]).LastOrDefault() ?? "", ["indResposta"] = p["indResposta"]
                        }))
                    };
                case "mensagens/listarmensagens":
                {
                    if (familia == null || aluno == null) return invalidoMensagens;
                    var conversa = Conversa(aluno, P("coddis")).ToList();
                    List<JObject> pagina;
                    var existeAnterior = false;
                    if (P("novas") == "1")
                        pagina = conversa.Where(m => (bool)m["deProfessor"] && (string)m["lido"] == "").ToList();
                    else
                    {
                        var ate = int.TryParse(P("idMensagemPag"), out var id) && id != 0 ? conversa.FindIndex(m => (int)m["idMensagem"] == id) : conversa.Count;
                        if (ate < 0) ate = 0;
                        pagina = conversa.Skip(Math.Max(0, ate - 10)).Take(Math.Min(ate, 10)).ToList();
                        existeAnterior = ate > 10;
                    }
                    var professor = aluno["professores"].First(p => (string)p["codDis"] == P("coddis"));
                    return new JObject
                    {
                        ["resultado"] = new JObject { ["retorno"] = "True" },
                        ["lista"] = new JArray(pagina.Select(m =>
                        {
                            var deProfessor = (bool)m["deProfessor"];
                            var (de, deNome, para, paraNome) = deProfessor
                                ? (professor["idProfessor"], professor["nome"], familia["idUsuario"], familia["nome"])
                                : (familia["idUsuario"], familia["nome"], professor["idProfessor"], professor["nome"]);
                            return new JObject
                            {
                                ["idMensagem"] = m["idMensagem"].ToString(), ["etapa"] = aluno["etapa"], ["professor_nome"] = professor["nome"], ["dataHora"] = m["dataHora"],
                                ["de_idUsuario"] = de.ToString(), ["de_nome"] = deNome, ["para_idUsuario"] = para.ToString(), ["para_nome"] = paraNome,
                                ["mensagem"] = m["mensagem"], ["lido"] = m["lido"], ["lidoPor_nome"] = (string)m["lido"] == "" ? "" : paraNome,
                                ["existeAnterior"] = existeAnterior ? "True" : "False"
                            };
                        }))
                    };
                }
                case "mensagens/gravarmensagem":
                {
                    var professor = aluno?["professores"].FirstOrDefault(p => (string)p["codDis"] == P("coddis") && p["idProfessor"].ToString() == P("para_idUsuario"));
                    var id = "Null";
                    if (familia != null && professor != null && P("mensagem") != "")
                    {
                        id = proximaMensagem++.ToString();
                        mensagens[P("codigo")].Add(new JObject { ["idMensagem"] = int.Parse(id), ["codDis"] = P("coddis"), ["deProfessor"] = false, ["mensagem"] = P("mensagem"), ["dataHora"] = Agora(), ["lido"] = "" });
                    }
                    return new JObject
                    {
                        ["resultado"] = new JObject { ["retorno"] = familia == null ? "False" : "True" },
                        ["lista"] = new JArray(new JObject { ["idMensagem"] = id, ["de_nome"] = familia?["nome"] ?? "" })
                    };
                }
                case "mensagens/gravarlido":
                {
                    if (familia == null || aluno == null) return invalidoMensagens;
                    var ids = P("lista").Split(',', StringSplitOptions.RemoveEmptyEntries);
                    foreach (var m in Conversa(aluno, P("coddis")).Where(m => (bool)m["deProfessor"] && (string)m["lido"] == "" && ids.Contains(m["idMensagem"].ToString())))
                        m["lido"] = Agora();
                    return new JObject { ["resultado"] = new JObject { ["retorno"] = "True" } };
                }
                default:
                    return null;
            }
        }

        IEnumerable<JObject> Conversa(JToken aluno, string codDis) =>
            mensagens[(string)aluno["codigo"]].Cast<JObject>().Where(m => (string)m["codDis"] == codDis).OrderBy(m => (int)m["idMensagem"]);

        int NaoLidas(JToken aluno, string codDis) =>
            mensagens[(string)aluno["codigo"]].Count(m => (codDis == null || (string)m["codDis"] == codDis) && (bool)m["deProfessor"] && (string)m["lido"] == "");

        /// <summary>One page (qtde, pagina) of the student's rows; the last page ends with an empty row, which callers read as the end.</summary>
        static JArray Pagina(JToken linhas, Dictionary<string, string> q, JObject fim)
        {
            var todas = linhas?.ToList() ?? new List<JToken>();
            var qtde = int.TryParse(q.GetValueOrDefault("qtde"), out var n) && n > 0 ? n : todas.Count;
            var pagina = int.TryParse(q.GetValueOrDefault("pagina"), out var p) && p > 0 ? p : 1;
            var resposta = new JArray(todas.Skip((pagina - 1) * qtde).Take(qtde));
            if (pagina * qtde >= todas.Count)
                resposta.Add(fim);
            return resposta;
        }
    }
}
