/*
 * Drives a school app's main screen: a left menu lists a user's students, and a right-hand list
 * shows absences, occurrences or notices for the selected one. Every fetch goes through conteudo,
 * which shows a loading overlay, and then through GetAsync, which parses the JSON according to a
 * type string and fills either the student menu, the notification badge or the shared list.
 * Application.Current.Properties holds the selected student, the token and a "Tipo" value that
 * tells ItemAppearing which endpoint to page through. The page field carries the page number
 * between calls. Tab buttons turn each other off until a response arrives.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using Xamarin.Forms;
using System.Linq;
using Plugin.Geolocator;
using Plugin.Connectivity;
using System.Threading.Tasks;

namespace App1
{
    public partial class Comunicados : MasterDetailPage
    {
        //Menu esquerdo
        public class NomeAluno
        {
            /// <summary>
            /// One entry of the left student menu; Image holds the photo URL built in GetAsync, and
            /// Codigo, Etapa, Turma and the course fields are copied into the application
            /// properties when the entry is selected.
            /// </summary>
            public NomeAluno(string name, string codigo, string image, string etapa, string curso, string turma, string nomeCurso, string nomeTurma)
            {
                Name = name;
                Codigo = codigo;
                Image = image;
                Etapa = etapa;
                Curso = curso;
                Turma = turma;
                NomeCurso = nomeCurso;
                NomeTurma = nomeTurma;
            }
            public string Name { private set; get; }
            public string Codigo { private set; get; }
            public string Image { private set; get; }
            public string Etapa { private set; get; }
            public string Curso { private set; get; }
            public string Turma { private set; get; }
            public string NomeCurso { private set; get; }
            public string NomeTurma { private set; get; }
        }

        //Menu direito
        public class ComunicadosList
        {
            /// <summary>
            /// One row of the right list. Image and Description are settable because selecting a
            /// row changes Image from mail1.png to mail0.png in place, and an empty Url makes a tap
            /// only clear the selection.
            /// </summary>
            public ComunicadosList(string title, string description, string image, string url)
            {
                Title = title;
                Description = description;
                Image = image;
                Url = url;
            }
            public string Title { private set; get; }
            public string Description { set; get; }
            public string Image { set; get; }
            public string Url { private set; get; }
        }

        //Declaro a a lista do menu esquerdo
        List<NomeAluno> AlunosList = new List<NomeAluno>();

        //Declaro a lista do menu direito
        List<ComunicadosList> listComunicado = new List<ComunicadosList>();

        /// <summary>
        /// Page number appended as "&amp;pagina=" to the list URLs; a tab change or student change
        /// resets it to 1 and ItemAppearing adds one for each further page.
        /// </summary>
        protected int pagina = 1;

        /// <summary>
        /// The application properties must already hold NomeAluno, Codigo, Escola, Etapa, Turma and
        /// Token, because they are read with the indexer, which throws on a missing key.
        /// </summary>
        public Comunicados(string token)
        {
            InitializeComponent();

            // Sizes the three tab buttons per platform, and on Android also hides the navigation
            // back button, so this page acts as the root of its stack.
            if (Device.OS == TargetPlatform.Android)
            {
                NavigationPage.SetHasBackButton(this, false);
                btComunicados.HeightRequest = 35;
                btComunicados.WidthRequest = 110;
                btFaltas.HeightRequest = 35;
                btFaltas.WidthRequest = 110;
                btOcorrencias.HeightRequest = 35;
                btOcorrencias.WidthRequest = 110;
            }
            else if (Device.OS == TargetPlatform.iOS)
            {
                btComunicados.HeightRequest = 35;
                btComunicados.WidthRequest = 100;
                btFaltas.HeightRequest = 35;
                btFaltas.WidthRequest = 100;
                btOcorrencias.HeightRequest = 35;
                btOcorrencias.WidthRequest = 110;
            }

            if (Device.OS == TargetPlatform.WinPhone)
            {
                // Negative spacing on Windows Phone pulls the children of these stacks closer
                // together than the default layout would place them.
                testePage.Spacing = -30;
                testePage2.Spacing = -35;
                testePage3.Spacing = -10;
            }

            //Storage Global
            var NomeAluno = Application.Current.Properties["NomeAluno"];
            var Codigo = Application.Current.Properties["Codigo"];
            var Escola = Application.Current.Properties["Escola"];
            var Etapa = Application.Current.Properties["Etapa"];
            var Turma = Application.Current.Properties["Turma"];

            // The footer shows the name of the current student and is rewritten when another
            // student is picked in the left menu.
            txtRodape.Text = NomeAluno.ToString();

            //Chama o metodo do menu esquerdo
            aluno(token, Escola.ToString());

            //Configuração padrão dos botões do Menu Direito
            btFaltas.BackgroundColor = Color.FromHex("#355D90");
            btFaltas.TextColor = Color.White;
            btOcorrencias.BackgroundColor = Color.White;
            btOcorrencias.TextColor = Color.FromHex("#355D90");
            btComunicados.BackgroundColor = Color.White;
            btComunicados.TextColor = Color.FromHex("#355D90");

            //Estou atribuindo o valor de tipo para saber qual a finalidade da chamda da Api na pagina de Ocorrencias
            Application.Current.Properties["Tipo"] = "Faltas";
            //Atribuo o valor da variavel pagina para inicio das chamadas em cada Evento
            pagina = 1;

            //Faço a verificação se existe conexão com a internet.
            var Conexao = CrossConnectivity.Current.IsConnected;
            // Connectivity is checked before each load; when offline only the alert is shown and
            // the list keeps whatever it held before.
            if (Conexao == true)
            {
                //Chama o metodo que contem o get das Api's e Faltas
                conteudo("True", "Faltas", "https://api.portalescolar.example/PortalEscolarAPI/Aluno/Aulas/JSON?token=" + token + "&escola=" + Application.Current.Properties["Escola"] + "&etapa=" + Application.Current.Properties["Etapa"] + "&turma=" + Application.Current.Properties["Turma"] + "&codigo=" + Application.Current.Properties["Codigo"] + "&qtde=100&pagina=1");
            }
            else
            {
                // The alert is not awaited, so the constructor goes on to request the notification
                // count while the message is still on screen.
                DisplayAlert("Erro", "Verifique sua Conexão com a internet", "OK");
            }

            // Chama o metodo que ira ser resposnavel pelo número de notificações.
            notificacoes(token, Escola.ToString(), Codigo.ToString());

            //Botão Faltas
            btFaltas.Clicked += async (sender, e) =>
            {
                // The other two tabs stay disabled until GetAsync turns them back on after the
                // response is processed, so a second tab cannot start a competing load in the
                // meantime.
                btOcorrencias.IsEnabled = false;
                btComunicados.IsEnabled = false;
                btFaltas.BackgroundColor = Color.FromHex("#355D90");
                btFaltas.TextColor = Color.White;
                btOcorrencias.BackgroundColor = Color.White;
                btOcorrencias.TextColor = Color.FromHex("#355D90");
                btComunicados.BackgroundColor = Color.White;
                btComunicados.TextColor = Color.FromHex("#355D90");

                //Estou atribuindo o valor de tipo para saber qual a finalidade da chamda da Api na pagina de Ocorrencias
                Application.Current.Properties["Tipo"] = "Faltas";
                //Atribuo o valor da variavel pagina para inicio das chamadas em cada Evento
                this.pagina = 1;

                //Faço a verificação se existe conexão com a internet.
                Conexao = CrossConnectivity.Current.IsConnected;
                if (Conexao == true)
                {
                    //Chama o metodo que contem o get das Api's e Faltas
                    conteudo("True", "Faltas", "https://api.portalescolar.example/PortalEscolarAPI/Aluno/Aulas/JSON?token=" + token + "&escola=" + Application.Current.Properties["Escola"] + "&etapa=" + Application.Current.Properties["Etapa"] + "&turma=" + Application.Current.Properties["Turma"] + "&codigo=" + Application.Current.Properties["Codigo"] + "&qtde=100&pagina=1");
                }
                else
                {
                    DisplayAlert("Erro", "Verifique sua Conexão com a internet", "OK");
                }

            };

            //Botão Ocorrencias
            btOcorrencias.Clicked += async (sender, e) =>
            {
                // Same pattern as the Faltas tab, but the occurrence endpoint takes no turma and
                // pages by 30 items instead of 100.
                btFaltas.IsEnabled = false;
                btComunicados.IsEnabled = false;
                btFaltas.BackgroundColor = Color.White;
                btFaltas.TextColor = Color.FromHex("#355D90");
                btOcorrencias.BackgroundColor = Color.FromHex("#355D90");
                btOcorrencias.TextColor = Color.White;
                btComunicados.BackgroundColor = Color.White;
                btComunicados.TextColor = Color.FromHex("#355D90");

                //Estou atribuindo o valor de tipo para saber qual a finalidade da chamda da Api na pagina de Ocorrencias
                Application.Current.Properties["Tipo"] = "Ocorrencias";
                //Atribuo o valor da variavel pagina para inicio das chamadas em cada Evento
                this.pagina = 1;

                //Faço a verificação se existe conexão com a internet.
                Conexao = CrossConnectivity.Current.IsConnected;
                if (Conexao == true)
                {
                    //Chama o metodo que contem o get das Api's e Ocorrencias
                    conteudo("True", "Ocorrencias", "https://api.portalescolar.example/PortalEscolarAPI/Aluno/Ocorrencias/json?token=" + token + "&escola=" + Application.Current.Properties["Escola"] + "&etapa=" + Application.Current.Properties["Etapa"] + "&codigo=" + Application.Current.Properties["Codigo"] + "&qtde=30&pagina=1");
                }
                else
                {
                    DisplayAlert("Erro", "Verifique sua Conexão com a internet", "OK");
                }


            };

            //Botão Comunicados
            btComunicados.Clicked += async (sender, e) =>
            {
                //Atualiza as informações do aluno selecionado.
                NomeAluno = Application.Current.Properties["NomeAluno"];
                // Re-reads the selection, because a student chosen in the left menu changes these
                // properties after the constructor has captured them.
                Codigo = Application.Current.Properties["Codigo"];
                Escola = Application.Current.Properties["Escola"];
                Etapa = Application.Current.Properties["Etapa"];
                Turma = Application.Current.Properties["Turma"];

                btFaltas.IsEnabled = false;
                btOcorrencias.IsEnabled = false;
                btFaltas.BackgroundColor = Color.White;
                btFaltas.TextColor = Color.FromHex("#355D90");
                btOcorrencias.BackgroundColor = Color.White;
                btOcorrencias.TextColor = Color.FromHex("#355D90");
                btComunicados.BackgroundColor = Color.FromHex("#355D90");
                btComunicados.TextColor = Color.White;

                //Estou atribuindo o valor de tipo para saber qual a finalidade da chamda da Api na pagina de Ocorrencias
                Application.Current.Properties["Tipo"] = "Comunicados";
                //Atribuo o valor da variavel pagina para inicio das chamadas em cada Evento
                this.pagina = 1;

                //Faço a verificação se existe conexão com a internet.
                Conexao = CrossConnectivity.Current.IsConnected;
                if (Conexao == true)
                {
                    //Chama o metodo que contem o get das Api's e Comunicados
                    conteudo("True", "Comunidados", "https://api.portalescolar.example/PortalEscolarAPI/Aluno/Comunicados/json?token=" + token + "&escola=" + Escola + "&etapa=" + Etapa + "&codigo=" + Codigo + "&qtde=100&pagina=1");
                }
                else
                {
                    DisplayAlert("Erro", "Verifique sua Conexão com a internet", "OK");
                }

            };


            //Metodo quando Selecionado o itens na lista do meu direito
            list.ItemSelected += async (sender, e) =>
            {
                // Setting SelectedItem to null at the end raises ItemSelected again with a null
                // item, which this check ignores.
                if (e.SelectedItem != null)
                {
                    //Se caso for escolhido algum aluno é preciso atribuir as informações de acordo com o aluno selecionado.
                    var NomeAluno = Application.Current.Properties["NomeAluno"];
                    var Codigo = Application.Current.Properties["Codigo"];
                    var Escola = Application.Current.Properties["Escola"];
                    var Etapa = Application.Current.Properties["Etapa"];
                    var Turma = Application.Current.Properties["Turma"];
                    var Token = Application.Current.Properties["Token"].ToString();

                    // Only rows with a non-empty Url open the Web page; the "Nenhuma Informação
                    // encontrada" placeholder has an empty Url and does nothing.
                    var comunicado = e.SelectedItem as ComunicadosList;
                    //Enviando para a pagina de Web para abrir a Url
                    if (comunicado.Url != "")
                    {
                        Navigation.PushAsync(new Web(comunicado.Url));
                        // Only occurrence rows can carry mail1.png, so the unread count changes
                        // only when an unread occurrence is opened.
                        if (comunicado.Image == "mail1.png")
                        {
                            comunicado.Image = "mail0.png";
                            list.ItemsSource = listComunicado;
                            //Atualiza a pagina para sumir o email.
                            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                            {
                                // LayoutDinamico copies Title and Image into plain controls once
                                // per binding, and ComunicadosList raises no change events, so
                                // setting a new template a second later rebuilds the cells and
                                // shows the read icon.
                                list.ItemTemplate = new DataTemplate(typeof(LayoutDinamico));
                                return false;
                            });

                            //Decrementa a quantidede de notificações cada vez que ler uma comunicação.
                            var not = Convert.ToInt32(notific.Text);
                            // Example: a badge showing 3 becomes 2 and is stored as "not"; a badge
                            // already at 0 leaves qtdeNot at 0, so the badge is hidden either way.
                            var qtdeNot = 0;
                            if (not > 0)
                            {
                                qtdeNot = not - 1;
                                notific.Text = qtdeNot.ToString();
                                Application.Current.Properties["not"] = qtdeNot.ToString();
                            }

                            if (qtdeNot == 0)
                            {
                                notific.IsVisible = false;
                                imgNotif.IsVisible = false;
                            }
                        }
                    }
                    //Limpando a lista
                    ((ListView)sender).SelectedItem = null;


                }
            };
        }


        //Metodo para quando chegar no final da lista do menu direito os scroll se mover e começar a carregar os demais registros das Api's
        protected void ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            //Storage Global
            var NomeAluno = Application.Current.Properties["NomeAluno"];
            // Wired to the list's item-appearing event; it loads the next page when the last row
            // scrolls into view.
            var Codigo = Application.Current.Properties["Codigo"];
            var Escola = Application.Current.Properties["Escola"];
            var Etapa = Application.Current.Properties["Etapa"];
            var Turma = Application.Current.Properties["Turma"];
            var Token = Application.Current.Properties["Token"];
            // The cast gives null for a source that is not an IList, and the checks below then
            // skip paging.
            var items = list.ItemsSource as System.Collections.IList;

            //Verifica o valor de tipo para saber queal chamada da Api será executada

            if (Application.Current.Properties["Tipo"] == "Ocorrencias")
            {
                // Example: with 100 rows loaded, row index 99 appearing moves the page field from
                // 1 to 2 and requests "&pagina=2" with clear "False", so the new rows are
                // appended.
                if (items != null && e.Item == items[items.Count - 1])
                {
                    pagina += 1;
                    conteudo("False", "Ocorrencias", "https://api.portalescolar.example/PortalEscolarAPI/Aluno/Ocorrencias/json?token=" + Token + "&escola=" + Application.Current.Properties["Escola"] + "&etapa=" + Application.Current.Properties["Etapa"] + "&codigo=" + Application.Current.Properties["Codigo"] + "&qtde=30&pagina=" + pagina);
                }
            }
            else if (Application.Current.Properties["Tipo"] == "Faltas")
            {

                if (items != null && e.Item == items[items.Count - 1])
                {
                    pagina += 1;
                    conteudo("False", "Faltas", "https://api.portalescolar.example/PortalEscolarAPI/Aluno/Aulas/JSON?token=" + Token + "&escola=" + Application.Current.Properties["Escola"] + "&etapa=" + Application.Current.Properties["Etapa"] + "&turma=" + Application.Current.Properties["Turma"] + "&codigo=" + Application.Current.Properties["Codigo"] + "&qtde=100&pagina=" + pagina);
                }
            }
            else if (Application.Current.Properties["Tipo"] == "Comunicados")
            {
                if (items != null && e.Item == items[items.Count - 1])
                {
                    pagina += 1;
                    conteudo("False", "Comunidados", "https://api.portalescolar.example/PortalEscolarAPI/Aluno/Comunicados/json?token=" + Token + "&escola=" + Escola + "&etapa=" + Etapa + "&codigo=" + Codigo + "&qtde=100&pagina=" + pagina);
                }
            }


        }

        //Mostrando a mensagem no botão do Menu
        async public void MenuItemClicked(object sender, EventArgs e)
        {
            // The sender is expected to be a MenuItem; non-destructive items only show a fixed
            // message.
            MenuItem mi = sender as MenuItem;
            if (!mi.IsDestructive)
            {
                DisplayAlert("informacao", "ok", "cancel");
            }
        }

        //Metodo para chamar apiAlunos
        async public void aluno(string token, string escola)
        {
            // Fills the left menu; it uses clear "True" but the "aluno" branch never reads clear,
            // so each call adds every student again.
            await GetAsync("True", "aluno", "https://api.portalescolar.example/PortalEscolarAPI/Aluno/Lista/json?token=" + token + "&escola=" + escola + "");
        }


        //Metodo chamar Api de notificações
        async public void notificacoes(string token, string escola, string codigo)
        {
            try
            {
                // GetAsync already catches its own failures and shows an alert, and this empty
                // catch drops anything else thrown.
                await GetAsync("True", "notificacoes", "https://api.portalescolar.example/PortalEscolarAPI/Aluno/AvisoComunicados?token=" + token + "&Escola=" + escola + "&Codigo=" + codigo + "");
            }
            catch
            {

            }

        }

        // Método para abrir o menu da direita (Faltas, Ocorrencias e Comunicados)
        async public void conteudo(string clear, string tipo, string url)
        {
            //Mostra as animação do carregamento.
            if (clear == "False")
            {
                // A transparent overlay is used while appending a page, so the current rows stay
                // visible; a full reload covers the list in black.
                ActivityIndicatorLayout.BackgroundColor = Color.Transparent;
            }

            else
            {
                ActivityIndicatorLayout.BackgroundColor = Color.Black;
            }
            activ.IsRunning = true;
            ActivityIndicatorLayout.IsVisible = true;

            // The overlay is removed only after GetAsync has finished, including the parsing and
            // list rebuild, and the empty catch ensures it is hidden even if something escapes
            // GetAsync.
            try
            {
                //Chama a apiGet
                await GetAsync(clear, tipo, url);
            }
            catch
            {

            }

            //Remove a animação de carregamento.
            activ.IsRunning = false;
            ActivityIndicatorLayout.IsVisible = false;

        }


        //Var clear, tipo e endereco são para receber o modo de carga, o tipo e o endereco referente a api
        async public Task<List<string>> GetAsync(string clear, string tipo, string endereco)
        {
            //@Endereco eh a URL da API, complementada com as informações passadas via Parametros.
            endereco = string.Format(endereco);

            //crio uma lista do tipo string ou seja lista string
            List<string> lista = new List<string>();
            try
            {
                // The client is disposed when the try block ends, so a new HttpClient is created
                // for every request.
                using var client = new HttpClient();
                string Output;

                //Define o User-Agent do cabeçalho.
                client.DefaultRequestHeaders.Add("User-Agent", "Other");


                //Armazena a resposta da API.
                var response = await client.GetAsync(endereco);


                //Busca a "lista de dados recebidos pela api esta passando a response.
                var leitura = response.Content.ReadAsStringAsync();
                // The body is read before the status check, and a failing status then throws into
                // the catch below, which shows an alert and pops to the root page.
                Output = leitura.Result;

                response.EnsureSuccessStatusCode();

                // Dispatch on tipo: "aluno" builds the student menu, "notificacoes" updates the
                // badge, and every other value refreshes the shared right-hand list.
                if (tipo == "aluno")
                {
                    JArray alunosJson = JArray.Parse(Output);


                    foreach (var alunoJson in alunosJson)
                    {

                        var name = alunoJson.Value<string>("nome");
                        var codigo = alunoJson.Value<string>("codigo");
                        // The photo is fetched over plain http using the encryptURL value from the
                        // student record.
                        var img = "http://api.portalescolar.example/PortalEscolarAPI/AlunoFoto/appFoto?encryptURL=" + alunoJson.Value<string>("encryptURL");
                        var etapa = alunoJson.Value<string>("etapa");
                        var curso = alunoJson.Value<string>("curso");
                        var turma = alunoJson.Value<string>("turma");
                        var nomeCurso = alunoJson.Value<string>("nomeCurso");
                        var nomeTurma = alunoJson.Value<string>("nomeTurma");



                        // Students are appended to the field, which is never cleared here, so
                        // repeated calls repeat entries.
                        this.AlunosList.Add(new NomeAluno(name, codigo, img, etapa, curso, turma, nomeCurso, nomeTurma));

                    }

                    //chamo o Layout
                    var template = new DataTemplate(typeof(ImageCell));

                    //aubstituo dentro dos campos do layout as criterios de ligação
                    template.SetBinding(ImageCell.TextProperty, "Name");
                    // ImageCell shows the student name with the code as detail in white on the
                    // menu background, and its image binds to the photo URL.
                    template.SetBinding(ImageCell.DetailProperty, "Codigo");
                    template.SetValue(TextCell.TextColorProperty, Color.White);
                    template.SetValue(TextCell.DetailColorProperty, Color.White);
                    template.SetBinding(ImageCell.ImageSourceProperty, "Image");


                    //Pego a variavel que esta dentro da pagina list e busco os dados dos alunos
                    Alunos.ItemsSource = AlunosList;

                    Alunos.ItemTemplate = template;


                    // A logout icon at the foot of the left menu; it uses the platform image named
                    // "sair".
                    var imagem = new Image();
                    imagem.Source = "sair";
                    imagem.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    imagem.HeightRequest = 15;

                    var stackBottomLeft = new StackLayout
                    {
                        Padding = new Thickness(10, 10, 10, 10),
                        Spacing = 50,
                        VerticalOptions = LayoutOptions.EndAndExpand,
                        BackgroundColor = Color.FromHex("#2A4A73")
                    };

                    stackBottomLeft.Orientation = StackOrientation.Horizontal;

                    stackBottomLeft.Children.Add(imagem);

                    // Both views are added each time this branch runs, together with a new
                    // ItemSelected handler below.
                    Menu.Children.Add(Alunos);
                    Menu.Children.Add(stackBottomLeft);

                    var tapGestureRecognizer = new TapGestureRecognizer();
                    tapGestureRecognizer.Tapped += async (sender, e) =>
                    {

                        // Logging out clears and saves the properties, stops location updates,
                        // then puts a Login page beneath the stack's first page and pops to it, so
                        // Login becomes the root.
                        Application.Current.Properties.Clear();
                        Application.Current.SavePropertiesAsync();
                        CrossGeolocator.Current.StopListeningAsync();
                        try
                        {
                            Navigation.InsertPageBefore(new Login("0"), Navigation.NavigationStack.First());
                            await Navigation.PopToRootAsync(true);
                        }
                        catch { }
                    };


                    imagem.GestureRecognizers.Add(tapGestureRecognizer);

                    // Selecting a student switches the whole screen to that student: it highlights
                    // the Faltas tab, stores the student's data in the properties, reloads the
                    // badge and loads page 1 of absences.
                    Alunos.ItemSelected += async (sender, e) =>
                    {
                        btFaltas.BackgroundColor = Color.FromHex("#355D90");
                        btFaltas.TextColor = Color.White;
                        btOcorrencias.BackgroundColor = Color.White;
                        btOcorrencias.TextColor = Color.FromHex("#355D90");
                        btComunicados.BackgroundColor = Color.White;
                        btComunicados.TextColor = Color.FromHex("#355D90");


                        if (e.SelectedItem != null)
                        {

                            //Se caso for escolhido algum aluno é preciso atribuir as informações de acordo com o aluno selecionado.
                            var alunoEscolhido = e.SelectedItem as NomeAluno;
                            // These keys are what every later URL reads, so they must be written
                            // before notificacoes and conteudo build their URLs below.
                            Application.Current.Properties["NomeAluno"] = alunoEscolhido.Name;
                            Application.Current.Properties["Codigo"] = alunoEscolhido.Codigo;
                            Application.Current.Properties["Curso"] = alunoEscolhido.Curso;
                            Application.Current.Properties["Etapa"] = alunoEscolhido.Etapa;
                            Application.Current.Properties["Turma"] = alunoEscolhido.Turma;
                            Application.Current.Properties["Foto"] = alunoEscolhido.Image;

                            Application.Current.Properties["NomeCurso"] = alunoEscolhido.NomeCurso;
                            Application.Current.Properties["NomeTurma"] = alunoEscolhido.NomeTurma;


                            txtRodape.Text = alunoEscolhido.Name.ToString();
                            //Chama o OnAppearing da pagina.
                            base.OnAppearing();
                            //Fecha o Menu
                            IsPresented = false;

                            #region Chama as telas com informações referentes ao aluno
                            btFaltas.BackgroundColor = Color.FromHex("#355D90");
                            btFaltas.TextColor = Color.White;
                            btOcorrencias.BackgroundColor = Color.White;
                            btOcorrencias.TextColor = Color.FromHex("#355D90");
                            btComunicados.BackgroundColor = Color.White;
                            btComunicados.TextColor = Color.FromHex("#355D90");
                            // Token and Escola are common to all students; only the code, stage
                            // and class come from the chosen entry.
                            string tokenStorage = Application.Current.Properties["Token"].ToString();
                            string escolaStorage = Application.Current.Properties["Escola"].ToString();
                            string codigoStorage = alunoEscolhido.Codigo;
                            notificacoes(tokenStorage, escolaStorage, codigoStorage);

                            // Tipo and the page field are reset together, so ItemAppearing
                            // continues paging absences from page 1 for the new student.
                            Application.Current.Properties["Tipo"] = "Faltas";
                            pagina = 1;
                            //Faltas
                            conteudo("True", "Faltas", "https://api.portalescolar.example/PortalEscolarAPI/Aluno/Aulas/JSON?token=" + Application.Current.Properties["Token"].ToString() + "&escola=" + Application.Current.Properties["Escola"] + "&etapa=" + alunoEscolhido.Etapa + "&turma=" + alunoEscolhido.Turma + "&codigo=" + alunoEscolhido.Codigo + "&qtde=100&pagina=1");
                            #endregion
                            //Limpando a lista
                            ((ListView)sender).SelectedItem = null;
                        }
                    };
                }


                else if (tipo == "notificacoes")
                {
                    // The endpoint returns a single object, which is wrapped in brackets to parse
                    // it as a one-element array; with several elements the last qtde would win.
                    JArray notificacoesJson = JArray.Parse("[" + Output + "]");
                    var qtdeNot = 0;

                    //Armazena as qtdes de notifcações que o aluno tem
                    foreach (var notificacao in notificacoesJson)
                    {
                        // A non-numeric qtde makes Convert.ToInt32 throw, which reaches the catch
                        // below.
                        qtdeNot = Convert.ToInt32(notificacao.Value<string>("qtde"));
                        Application.Current.Properties["not"] = notificacao.Value<string>("qtde");
                        notific.Text = Application.Current.Properties["not"].ToString();
                    }
                    //Condição para esconder as notificações
                    if (qtdeNot == 0)
                    {
                        // Example: qtde "0" hides the number and icon; qtde "4" shows "4" with the
                        // icon.
                        notific.IsVisible = false;
                        imgNotif.IsVisible = false;
                    }
                    else
                    {
                        notific.IsVisible = true;
                        imgNotif.IsVisible = true;
                    }

                    if (Device.OS == TargetPlatform.WinPhone)
                    {
                        // Token validity is checked only on Windows Phone, and it reads the first
                        // element, which the bracket wrapping above always provides.
                        if (notificacoesJson[0].Value<string>("tokenValido") == "False")
                        {
                            // With a null accept button the only button is "OK", which returns
                            // false, so pressing it always runs the session reset.
                            bool answer = await DisplayAlert("O Token é inválido", "Reiniciar Sessão", null, "OK");

                            if (!answer)
                            {
                                Application.Current.Properties.Clear();

                                Navigation.InsertPageBefore(new Login("0"), Navigation.NavigationStack.First());
                                Navigation.PopToRootAsync(true);

                            }
                        }
                    }


                }

                else
                {
                    // The list endpoints return a JSON array of items; a body that is not an array
                    // throws into the catch.
                    JArray listaJson = JArray.Parse(Output);

                    // "True" starts a new listing; "False" appends the next page to the rows
                    // already held.
                    if (clear == "True")
                    {
                        listComunicado.Clear();
                    }
                    foreach (var item in listaJson)
                    {
                        var data = item.Value<string>("data");
                        var title = "";
                        var url = "";
                        if (tipo == "Faltas")
                        {
                            // An absence row gets a title only when its faltas field is not an
                            // empty string; otherwise the title stays empty and paging is ended
                            // below.
                            if (item.Value<string>("faltas") != "")
                            {
                                title = item.Value<string>("disciplina");
                            }

                            btOcorrencias.IsEnabled = true;
                            btComunicados.IsEnabled = true;
                        }
                        else
                        {
                            // Any non-Faltas item, including the notice type, takes its title and
                            // link from titulo and url.
                            if (item.Value<string>("titulo") != null)
                            {
                                title = item.Value<string>("titulo");
                                url = item.Value<string>("url");
                            }

                            btFaltas.IsEnabled = true;
                            btOcorrencias.IsEnabled = true;
                        }



                        var image = "";
                        // Only occurrences get a read or unread mail icon, chosen from the lida
                        // flag; other types keep an empty image, which hides the icon.
                        if (tipo == "Ocorrencias")
                        {
                            if (item.Value<string>("titulo") != "")
                            {
                                if (item.Value<string>("lida") == "True")
                                {
                                    image = "mail0.png";
                                }
                                else
                                {
                                    image = "mail1.png";
                                }
                            }
                            btFaltas.IsEnabled = true;
                            btComunicados.IsEnabled = true;
                        }

                        // An item with an empty title adds no row and sets Tipo to "Fim", which
                        // stops ItemAppearing from loading more pages.
                        if (title != "")
                        {
                            if (title != null)
                            {
                                // The row shows the first five characters of data before the
                                // title, e.g. data "1234567" and title "Math" give "12345 - Math";
                                // data shorter than five characters or null throws into the catch.
                                listComunicado.Add(new ComunicadosList(data.Substring(0, 5) + " - " + title, title, image, url));
                            }
                        }
                        else
                        {
                            Application.Current.Properties["Tipo"] = "Fim";
                            list.HasUnevenRows = true;
                        }


                    }
                    //os outros botoes voltam mesmo quando a lista vem vazia
                    btFaltas.IsEnabled = true;
                    // All three tabs are re-enabled after the loop, which also covers an empty
                    // response where the loop body never runs.
                    btOcorrencias.IsEnabled = true;
                    btComunicados.IsEnabled = true;

                    // An empty result shows one placeholder row whose empty Url and Image make it
                    // inert and iconless.
                    if (listComunicado.Count == 0)
                    {
                        listComunicado.Add(new ComunicadosList("Nenhuma Informação encontrada", "", "", ""));
                    }


                    // Reassigning the source and template redraws every row, since the list is a
                    // plain List with no change notifications.
                    list.ItemsSource = listComunicado;
                    list.HasUnevenRows = true;

                    list.ItemTemplate = new DataTemplate(typeof(LayoutDinamico));

                    if (Device.OS == TargetPlatform.WinPhone)
                    {
                        // The count check guards the index, since an empty array would have no
                        // first element.
                        if (listaJson.Count > 0 && listaJson[0].Value<string>("tokenValido") == "False")
                        {
                            bool answer = await DisplayAlert("O Token é inválido", "Reiniciar Sessão", null, "OK");

                            if (!answer)
                            {
                                Application.Current.Properties.Clear();

                                // Resetting the session here removes the top page of the
                                // navigation stack.
                                int qtde = Navigation.NavigationStack.Count();
                                Navigation.RemovePage(Navigation.NavigationStack[qtde - 1]);

                            }
                        }
                    }




                }

                //Fim

                response = null;


            }
            catch
            {
                // Any failure, including a bad status, parse error or short date, shows one
                // generic alert and returns to the root page; neither call is awaited.
                DisplayAlert("Erro", "Opps aconteceu um erro inesperado, tente novamente !", "OK");
                Navigation.PopToRootAsync();

            }

            return lista;


        }

    }

    /// <summary>
    /// Builds each right-list row in code from its binding context: a gray title label and an
    /// optional mail icon side by side.
    /// </summary>
    public class LayoutDinamico : ViewCell
    {
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            //a celula solta da lista fica sem dados
            if (BindingContext == null) return;

            // Read dynamically, so any bound object with Title and Image properties works; one
            // that lacks them throws when the cell is bound.
            dynamic comunicado = BindingContext;

            var titulo = new Label
            {
                Text = comunicado.Title,
                TextColor = Color.Gray,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Center
            };
            // The icon is hidden when Image is empty, which is every row except occurrences.
            var email = new Image
            {
                Source = comunicado.Image,
                HeightRequest = 20,
                IsVisible = comunicado.Image != ""
            };

            // The view is replaced on every context change, so recycled cells always match their
            // current item.
            View = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(5, 10, 5, 10),
                Children = { titulo, email }
            };
        }
    }
}
