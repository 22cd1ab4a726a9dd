/*
 * Fetches a student's questionnaire blocks from a web API, lists them, and lets the user pick a
 * phase and open a block. The constructor shows a busy indicator, starts GetAsync without awaiting
 * it, and attaches the list and phase-button handlers. GetAsync turns each JSON array element into
 * a DadosQuestionario row and, from the first element only, fills the phase list, the button text
 * and the titles, then binds the list and hides the indicator. Selecting a row maps the button's
 * current text back to a phase code and pushes one of two follow-up pages with that code.
 * QuestionarioDadosLayout draws each row as its block description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Plugin.Connectivity;
using Xamarin.Forms;

namespace App1
{
    public partial class QuestionarioDados : ContentPage
    {
        /// <summary>
        /// Pairs a phase's display text with its code. The button shows only the text, so the
        /// selection handler recovers the code by matching Descricao against the button text.
        /// </summary>
        public class DescriFases
        {
            public string Descricao { get; private set; }
            public string Fase { get; private set; }

            public DescriFases(string descricao, string fase)
            {
                this.Descricao = descricao;
                this.Fase = fase;
            }
        }

        /// <summary>
        /// One row per element of the API's JSON array. Every value is kept as the string read from
        /// the JSON, so flags such as IndDivisao are compared as text.
        /// </summary>
        public class DadosQuestionario
        {
            public string TokenValido { get; private set; } 
            public string IdQuestionario { get; private set; }
            public string Titulo { get; private set; }
            public string Descricao { get; private set; }
            public string IndImagem { get; private set; }
            public string IndTexto { get; private set; }
            public string IndPeriodo { get; private set; }
            public string IdBloco { get; private set; }
            public string TituloBloco { get; private set; }
            public string DescricaoBloco { get; private set; }
            public string IndDivisao { get; private set; }

            public DadosQuestionario(string tokenValido, string idQuestionario, string titulo, string descricao, string
                indImagem, string indTexto, string indPeriodo, string idBloco, string tituloBloco, string descricaoBloco, string indDivisao)
            {
                this.TokenValido = tokenValido;
                this.IdQuestionario = idQuestionario;
                this.Titulo = titulo;
                this.Descricao = descricao;
                this.IndImagem = indImagem;
                this.IndTexto = indTexto;
                this.IndPeriodo = indPeriodo;
                this.IdBloco = idBloco;
                this.TituloBloco = tituloBloco;
                this.DescricaoBloco = descricaoBloco;
                this.IndDivisao = indDivisao;
            }
        }


        private List<DadosQuestionario> dadosList = new List<DadosQuestionario>();
        private List<DescriFases> descriFases = new List<DescriFases>();
        /// <summary>
        /// Defaults passed to the next page until some phase description matches the button text.
        /// </summary>
        private string fase = "0";
        private string descriFase = "";

        public QuestionarioDados(string token, string escola, string etapa, string curso, string serie, string turma, string codigo, string nomeAluno, string fotoAluno)
        {
            InitializeComponent();

            btPrincipal.HeightRequest = 30;

            txtRodape.Text = nomeAluno;

            activ.IsRunning = true;
            ActivityIndicatorLayout.IsVisible = true;

            // Not awaited, so the handlers below are attached while the request runs; until it
            // finishes the list has no items and descriFases is empty.
            GetAsync(token, escola, etapa, curso, codigo, turma);

            list.ItemSelected += async (sender, e) =>
            {
                var dados = e.SelectedItem as DadosQuestionario;

                // Scans every phase. If several share the button text, the last match wins; if
                // none matches, fase and descriFase keep their earlier values.
                foreach(var descriFases in descriFases)
                {
                    if (descriFases.Descricao == btPrincipal.Text)
                    {
                        fase = descriFases.Fase;
                        descriFase = descriFases.Descricao;
                    }
                }
                 

                // Clearing SelectedItem at the end of this handler raises ItemSelected again with
                // a null item; this check makes that second event do nothing.
                if (e.SelectedItem != null)
                {

                    // Exact text comparison: any other value, including null or "true", leads to
                    // QuestionarioResposta.
                    if (dados.IndDivisao == "True")
                    {
                        await Navigation.PushAsync(new QuestionarioDivisao(dados.DescricaoBloco, dados.Titulo, token, escola, etapa, curso, serie, turma, codigo, nomeAluno, fotoAluno, dados.IdQuestionario, dados.IdBloco, dados.IndImagem, dados.IndTexto, fase, descriFase, "1"));
                    }
                    else
                    {
                        await Navigation.PushAsync(new QuestionarioResposta(dados.DescricaoBloco, dados.Titulo, token, escola, etapa, curso, serie, turma, codigo, nomeAluno, fotoAluno, dados.IdQuestionario,
                                                       dados.IdBloco, "1", "0", dados.IndImagem, dados.IndTexto, fase, descriFase, "0"));
                    }
                    ((ListView)sender).SelectedItem = null;
                }

            };

            //--------------------------FASES

            btPrincipal.Clicked += async (sender, e) =>
            {
                // Options are the phase descriptions in load order. DisplayActionSheet returns
                // null when dismissed and "Cancelar" when cancelled; both leave the phase
                // unchanged.
                var action = await DisplayActionSheet("Escolha a Fase", "Cancelar", null, descriFases.Select(descriFases =>
                                                                         descriFases.Descricao).ToArray());
                switch (action)
                {
                    case null:
                    case "Cancelar":
                        break;
                    default:

                        // The choice is applied only while connected. Because the selection
                        // handler derives the phase from btPrincipal.Text, a choice made offline
                        // has no effect.
                        if (CrossConnectivity.Current.IsConnected)
                        {
                            btPrincipal.Text = action;
                        }
                        else
                        {
                            await DisplayAlert("Erro", "Verifique sua Conexão com a internet", "OK");
                        }
                        break;
                }
            };

       }

       //------------------------------GET 

        public async void GetAsync(string token, string escola, string etapa, string curso, string codigo, string turma)
        {

            // Every value goes through Encode. codigo is sent twice, as mat and as aluno, and
            // serie is sent empty.
            var url = string.Format("https://api.escolar.example/QuestionarioAPI/questionario/dadosQuestionario/json?token=" + Encode(token) + "&escola=" + Encode(escola) + "&etapa=" + Encode(etapa) + "&curso=" + Encode(curso) + "&serie=&mat=" + Encode(codigo) + "&turma=" + Encode(turma) + "&req=0&aluno=" + Encode(codigo) + "");
            try
            {
                using var client = new HttpClient();

                client.DefaultRequestHeaders.Add("User-Agent", "Other");

                // EnsureSuccessStatusCode below turns a non-success reply into an exception, which
                // the catch block reports.
                var response = await client.GetAsync(url);
                // Throws on any non-success status before the body is read, so a failed response never
                // reaches the JSON parsing; the catch below tells the user.
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync();

                JArray array = JArray.Parse(content);

                // index marks the first array element, the only one whose phases are read. x lets
                // only the first phase set the button text and the page titles.
                int index = 0;
                int x = 0;
                foreach (var bloco in array)
                {
                    // Read for every element but only enumerated for the first. If the first
                    // element has no "fases" key this is null, the foreach throws, and the catch
                    // shows the error alert.
                    var fases = bloco["fases"];
                    // Value<string> yields null for a missing key. IndTexto is read from the
                    // "textoResp" key.
                    var dadosQuestionario = new
                    {
                        titulo = bloco.Value<string>("titulo"),
                        descricao = bloco.Value<string>("descricao"),
                        tokenValido = bloco.Value<string>("tokenValido"),
                        idQuestionario = bloco.Value<string>("idQuestionario"),
                        indImagem = bloco.Value<string>("indImagem"),
                        indTexto = bloco.Value<string>("textoResp"),
                        indPeriodo = bloco.Value<string>("indPeriodo"),
                        idBloco = bloco.Value<string>("idBloco"),
                        tituloBloco = bloco.Value<string>("tituloBloco"),
                        descricaoBloco = bloco.Value<string>("descricaoBloco"),
                        indDivisao = bloco.Value<string>("indDivisao")

                    };

                    if (index == 0)
                    {
                        foreach (var faseJson in (fases))
                        {

                            var fasesDados = new
                            {
                                descricao = faseJson.Value<string>("descricao"),
                                fase = faseJson.Value<string>("fase")
                            };

                            // After the loop this holds the last phase's description while the
                            // button shows the first. The selection handler overwrites it when it
                            // finds a match.
                            descriFase = fasesDados.descricao;
                            descriFases.Add(new DescriFases(fasesDados.descricao, fasesDados.fase));

                            if (x == 0)
                            {

                                // Example: phases [{"A","1"},{"B","2"}] put "A" on the button and
                                // both pairs in descriFases, so selecting a row at once sends fase
                                // "1".
                                btPrincipal.Text = fasesDados.descricao;


                                this.tituloQuest.Text = dadosQuestionario.titulo;
                                this.descricaoTitulo.Text = dadosQuestionario.descricao;

                                x++;
                            }
                        }

                      }
                    index++;

                    // Rows are added for every element, including the first.
                    dadosList.Add(new DadosQuestionario(dadosQuestionario.tokenValido, dadosQuestionario.idQuestionario, dadosQuestionario.titulo, dadosQuestionario.descricao, dadosQuestionario.indImagem, dadosQuestionario.indTexto,
                                                        dadosQuestionario.indPeriodo, dadosQuestionario.idBloco, dadosQuestionario.tituloBloco, dadosQuestionario.descricaoBloco, dadosQuestionario.indDivisao));
                }

                // Bound only after all rows are added; a plain List raises no change
                // notifications, so rows added later would not appear.
                list.ItemsSource = dadosList;
                list.HasUnevenRows = true;
                list.ItemTemplate = new DataTemplate(typeof(QuestionarioDadosLayout));
            }
            catch
            {
                // Any failure lands here: network, HTTP status or JSON parsing. The list stays
                // unbound, and rows added before the failure stay in dadosList but are not shown.
                DisplayAlert("Erro", "Opps aconteceu um erro inesperado, tente novamente !", "OK");
            }
            // After the try/catch, so the indicator stops on both success and failure.
            activ.IsRunning = false;
            ActivityIndicatorLayout.IsVisible = false;
        }

        private static string Encode(string value)
        {
            // A null becomes an empty string, so that parameter is sent as "key=" with no value.
            return value == null ? "" : Uri.EscapeDataString(value);
        }
    }

    //----------------------------LAYOUT

    public class QuestionarioDadosLayout : ViewCell
    {

        /// <summary>
        /// Builds a new view whenever the cell's binding context changes. The dynamic access
        /// resolves DescricaoBloco at run time, so a context without that property throws here.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            dynamic dados = BindingContext;

            var nome = new Label
            {
                Text = dados.DescricaoBloco,
                TextColor = Color.Gray,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                FontFamily = "HelveticaNeue-Medium",
                VerticalOptions = LayoutOptions.Center,
            };
               
            // Vertical padding of 10 on each side gives every row its height, with HasUnevenRows
            // set on the list.
            var sl = new StackLayout
            {
                Spacing = 0,
                Padding = new Thickness(5, 10, 5, 10),
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = {nome}
            };

            View = sl;
		}
    }
}
