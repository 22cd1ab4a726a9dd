/*
 * Shows a student's report card in a master-detail page. The constructor reads the session values
 * from Application.Current.Properties and, when online, asks for the student list for the side
 * menu and the phase 1 report card. Every request goes through GetAsync, which downloads JSON and
 * branches on its tipo argument. "aluno" builds the student menu, "fase" finds a phase id by its
 * description and reloads that phase, and "boletim" rebuilds the column header, the phase list and
 * the grade rows. The phase picker, the phase buttons and the student menu all end in componentes,
 * so state is shared through descriFases, NotList and the application properties, and bolLayout
 * draws each grade row.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Linq;
using Plugin.Connectivity;

namespace App1
{
    public partial class Boletin : MasterDetailPage
    {
        //listas
        List<DescriFases> descriFases = new List<DescriFases>();
        /// <summary>
        /// One BolNot per discipline of the report card now shown; cleared and refilled by every
        /// "boletim" response and used as the ItemsSource of list.
        /// </summary>
        List<BolNot> NotList = new List<BolNot>();
        /// <summary>
        /// Filled by the "aluno" branch of GetAsync and never cleared in this class; it is the
        /// ItemsSource of the student menu.
        /// </summary>
        List<NomeAlunoFinan> AlunosListFinan = new List<NomeAlunoFinan>();
               

        //Classes 
        public class DescriFases
        {
            /// <summary>
            /// Holds one phase description from the report card response; descriFases collects
            /// these so the btPrincipal action sheet can offer them by text.
            /// </summary>
            public DescriFases(string descricao)
            {
                Descricao = descricao;

            }

            public string Descricao { get; private set; }

        }
        /// <summary>
        /// One student entry for the side menu. Name, Codigo and Image are bound to the menu cell,
        /// and all fields are copied into the application properties when the student is selected.
        /// </summary>
        public class NomeAlunoFinan
        {

            public NomeAlunoFinan(string name, string codigo, string image, string etapa, string curso, string turma, string nomeCurso, string nomeTurma)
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

            public string Name { get; private set; }
            public string Codigo { get; private set; }
            public string Image { get; private set; }
            public string Etapa { get; private set; }
            public string Curso { get; private set; }
            public string Turma { get; private set; }
            public string NomeCurso { get; private set; }
            public string NomeTurma { get; private set; }

        }
        /// <summary>
        /// One report card row: a discipline description plus up to seven grade strings. An empty
        /// string means the response had no value at that position, and "-" means the value was
        /// present but blank; bolLayout hides only the empty ones.
        /// </summary>
        public class BolNot
        {

            public BolNot(string descricao, string not1, string not2, string not3, string not4, string not5, string not6, string not7)
            {

                Descricao = descricao;
                Not1 = not1;
                Not2 = not2;
                Not3 = not3;
                Not4 = not4;
                Not5 = not5;
                Not6 = not6;
                Not7 = not7;

            }

            public string Descricao { get; private set; }
            public string Not1 { get; private set; }
            public string Not2 { get; private set; }
            public string Not3 { get; private set; }
            public string Not4 { get; private set; }
            public string Not5 { get; private set; }
            public string Not6 { get; private set; }
            public string Not7 { get; private set; }

        }


        public Boletin()
        {

            InitializeComponent();


            if (Device.OS == TargetPlatform.Windows)
                activ.HorizontalOptions = LayoutOptions.FillAndExpand;

            //Chama a abertura da janela da política de privacidade
            var tapPrivacidade = new TapGestureRecognizer();
            tapPrivacidade.Tapped += async (sender, e) =>
            {

                await Navigation.PushAsync(new Web("http://www.portal-escolar.example/politica-privacidade/"));

            };
            layPriv.GestureRecognizers.Add(tapPrivacidade);


            if (Device.OS == TargetPlatform.Android)
                NavigationPage.SetHasBackButton(this, false);



            if (Device.OS == TargetPlatform.Windows)
            {
                layoutBotoes.Spacing = -5;
            }

            // The page needs these six keys to exist already, because the dictionary indexer
            // throws for a missing key.
            Object Token = Application.Current.Properties["Token"];
            Object Escola = Application.Current.Properties["Escola"];
            Object Etapa = Application.Current.Properties["Etapa"];
            Object Curso = Application.Current.Properties["Curso"];
            Object Codigo = Application.Current.Properties["Codigo"];
            Object NomeAluno = Application.Current.Properties["NomeAluno"];

            // The footer shows the current student; the menu handler replaces this text when
            // another student is chosen.
            txtRodape.Text = NomeAluno.ToString();


            // Every page load starts on phase 1, and the value is read back as the string passed
            // to componentes.
            Application.Current.Properties["Fase"] = "1";
            string fase = Application.Current.Properties["Fase"].ToString();

            // alunos and componentes return void and are not awaited, so both requests run at the
            // same time and the constructor returns before any data arrives.
            if (CrossConnectivity.Current.IsConnected)
            {
                //metodos para acesso e preenchimento

                alunos(Token.ToString(), Escola.ToString());
                // The last argument, "1", tells the "boletim" branch to put the first phase
                // description on btPrincipal.
                componentes(Token.ToString(), fase, Escola.ToString(), Etapa.ToString(), Curso.ToString(), Codigo.ToString(), "1");
            }
            else
            {

                // A constructor cannot await, so the alert task is not awaited.
                DisplayAlert("Erro", "Verifique sua Conexão com a internet", "OK");

            }

            // Grade rows are display only, so any selection is cleared at once. Clearing raises
            // ItemSelected again with null, and the check below returns on that.
            list.ItemSelected += async (sender, e) =>
            {
                if (e.SelectedItem == null) return; // don't do anything if we just de-selected the row
                ((ListView)sender).SelectedItem = null; // de-select the row
            };

            // The sheet lists the phase descriptions from the last "boletim" response. action is
            // null or the cancel text when nothing was chosen, and both cases do nothing.
            btPrincipal.Clicked += async (sender, e) =>
            {
                var action = await DisplayActionSheet("Escolha a Fase", "Cancelar", null, descriFases.Select(descriFases => descriFases.Descricao).ToArray());
                {
                    if (action == null)
                    {
                    }
                    else
                    {
                        if (action != "Cancelar")
                        {
                            if (CrossConnectivity.Current.IsConnected)
                            {
                                // The description, not the phase id, is passed to Fase, because
                                // the id is found only by looking the description up in a fresh
                                // phase list in GetAsync. Token and the other values here are the
                                // ones captured when the page was constructed.
                                btPrincipal.Text = action;
                                Fase(Token.ToString(), Escola.ToString(), Etapa.ToString(), Curso.ToString(), Codigo.ToString(), action);
                            }
                            else
                            {
                                await DisplayAlert("Erro", "Verifique sua Conexão com a internet", "OK");
                            }
                        }
                    }
                }
            };


        }



        /// <summary>
        /// Requests the student list; the response is handled by the "aluno" branch of GetAsync,
        /// which does not use botao.
        /// </summary>
        public async void alunos(string token, string escola)
        {

            await GetAsync("aluno", "", "https://api.portal-escolar.example/ServiceAPI/Aluno/Lista/json?token=" + token + "&escola=" + escola);



        }

        /// <summary>
        /// Shows the activity indicator, loads the report card for the given phase id and hides the
        /// indicator afterwards. GetAsync catches its own exceptions, so the hide lines run even
        /// after an error. botao "1" moves btPrincipal to the first phase description and "0"
        /// leaves it as it is.
        /// </summary>
        public async void componentes(string token, string fase, string escola, string etapa, string curso, string codigo, string botao)
        {
            activ.IsRunning = true;
            ActivityIndicatorLayout.IsVisible = true;
            await GetAsync("boletim", botao, "https://api.portal-escolar.example/ServiceAPI/Aluno/Boletim?token=" + token + "&escola=" + escola + "&etapa=" + etapa + "&curso=" + curso + "&codigo=" + codigo + "&fase=" + fase);

            activ.IsRunning = false;
            ActivityIndicatorLayout.IsVisible = false;


        }

        /// <summary>
        /// Loads the report card without a fase parameter only to read its phase list. The "fase"
        /// branch then matches botao against each description and calls componentes with the
        /// matching id. For example, if the response lists a phase with descricao "A" and fase "3",
        /// choosing "A" reloads phase "3".
        /// </summary>
        public async void Fase(string token, string escola, string etapa, string curso, string codigo, string botao)
        {
            activ.IsRunning = true;
            ActivityIndicatorLayout.IsVisible = true;

            await GetAsync("fase", botao, "https://api.portal-escolar.example/ServiceAPI/Aluno/Boletim?token=" + token + "&escola=" + escola + "&etapa=" + etapa + "&curso=" + curso + "&codigo=" + codigo);

            activ.IsRunning = false;
            ActivityIndicatorLayout.IsVisible = false;
        }

        /// <summary>
        /// Downloads the address with a new HttpClient and handles the JSON according to tipo. Any
        /// exception in this block, such as a network error, a non-success status, malformed JSON
        /// or a missing key read through a null token, goes to the catch at the end. There the user
        /// sees an error alert and the navigation stack is popped to its root.
        /// </summary>
        public async Task<List<string>> GetAsync(string tipo, string botao, string endereco)
        {
            List<string> result = new List<string>();

            try
            {

                string url = String.Format(endereco);

                using HttpClient client = new HttpClient();

                client.DefaultRequestHeaders.Add("User-Agent", "Other");
                HttpResponseMessage response = await client.GetAsync(url);


                // Throws for a non-success status, which turns into the generic error alert below.
                response.EnsureSuccessStatusCode();

                var content = await response.Content.ReadAsStringAsync();

                // This response is a top-level JSON array with one object per student.
                if (tipo == "aluno")
                {

                    JArray alunosJson = JArray.Parse(content);

                    foreach (var aluno in alunosJson)
                    {

                        string NomeAluno = aluno.Value<string>("nome");
                        string Codigo = aluno.Value<string>("codigo");
                        // The photo address is built from each student's encryptURL and bound to
                        // the cell image.
                        string Image = "http://api.portal-escolar.example/ServiceAPI/AlunoFoto/appFoto?encryptURL=" + aluno.Value<string>("encryptURL");
                        string Etapa = aluno.Value<string>("etapa");
                        string Curso = aluno.Value<string>("curso");
                        string Turma = aluno.Value<string>("turma");
                        string NomeCurso = aluno.Value<string>("nomeCurso");
                        string NomeTurma = aluno.Value<string>("nomeTurma");
                        AlunosListFinan.Add(new NomeAlunoFinan(NomeAluno, Codigo, Image, Etapa, Curso, Turma, NomeCurso, NomeTurma));

                    }


                    // The bindings use the property names of NomeAlunoFinan, so renaming those
                    // properties breaks the menu without any compile error.
                    DataTemplate dT = new DataTemplate(typeof(ImageCell));
                    dT.SetBinding(ImageCell.TextProperty, "Name");
                    dT.SetBinding(ImageCell.DetailProperty, "Codigo");
                    dT.SetValue(ImageCell.TextColorProperty, Color.White);
                    dT.SetValue(ImageCell.DetailColorProperty, Color.White);
                    dT.SetBinding(ImageCell.ImageSourceProperty, "Image");

                    // ItemsSource is a plain List, so items added after this assignment are not
                    // seen by the ListView.
                    ListView listAluno = new ListView
                    {
                        ItemsSource = AlunosListFinan,

                        ItemTemplate = dT,

                        BackgroundColor = Color.FromHex("#3D1C27")
                    };

                    Image sair = new Image();
                    sair.Source = "sair";
                    sair.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    sair.HeightRequest = 15;

                    // The exit icon is hidden on iOS, which leaves the exit bar empty there.
                    if (Device.OS == TargetPlatform.iOS)
                        sair.IsVisible = false;



                    StackLayout layoutSai = new StackLayout
                    {
                        Spacing = 50,
                        Padding = new Thickness(10, 10, 10, 10),
                        VerticalOptions = LayoutOptions.EndAndExpand,
                        BackgroundColor = Color.FromHex("#3D1C27"),
                        Orientation = StackOrientation.Horizontal
                    };

                    layoutSai.Children.Add(sair);




                    // Menu is the master panel; the list and the exit bar are added after whatever
                    // it already holds.
                    Menu.Children.Add(listAluno);
                    Menu.Children.Add(layoutSai);

                    var tapSair = new TapGestureRecognizer();
                    tapSair.Tapped += async (sender, e) =>
                    {

                        // Logging out clears the stored session, saves the now empty dictionary
                        // and stops location listening before any navigation.
                        Application.Current.Properties.Clear();
                        await Application.Current.SavePropertiesAsync();
                        await Plugin.Geolocator.CrossGeolocator.Current.StopListeningAsync();
                        try
                        {

                            // Inserting a new Login page before the first page and then popping to
                            // the root leaves Login as the only page. Navigation errors are
                            // swallowed.
                            Navigation.InsertPageBefore(new Login("0"), Navigation.NavigationStack.First());
                            await Navigation.PopToRootAsync(true);
                        }
                        catch
                        {

                        }

                    };
                    sair.GestureRecognizers.Add(tapSair);



                    //Chata execuçao da lista de itens

                    listAluno.ItemSelected += async (sender, e) =>
                    {
                        // Clearing the selection at the end raises this event again with null,
                        // which returns here.
                        if (e.SelectedItem == null) return; // don't do anything if we just de-selected the row


                        // The student's fields go into the application properties so later
                        // requests from Botoes_Clicked and the "fase" branch use this student.
                        NomeAlunoFinan nomeAlunoFinan = e.SelectedItem as NomeAlunoFinan;
                        Application.Current.Properties["NomeAluno"] = nomeAlunoFinan.Name;
                        Application.Current.Properties["Codigo"] = nomeAlunoFinan.Codigo;
                        Application.Current.Properties["Curso"] = nomeAlunoFinan.Curso;
                        Application.Current.Properties["Etapa"] = nomeAlunoFinan.Etapa;
                        Application.Current.Properties["Turma"] = nomeAlunoFinan.Turma;
                        Application.Current.Properties["Foto"] = nomeAlunoFinan.Image;
                        Application.Current.Properties["NomeCurso"] = nomeAlunoFinan.NomeCurso;
                        Application.Current.Properties["NomeTurma"] = nomeAlunoFinan.NomeTurma;

                        Object Token = Application.Current.Properties["Token"];
                        Object Escola = Application.Current.Properties["Escola"];
                        // Switching students always reloads phase 1, but Properties["Fase"] is not
                        // updated here.
                        Object Fase = "1";
                        Object Etapa = nomeAlunoFinan.Etapa;
                        Object Curso = nomeAlunoFinan.Curso;
                        Object Codigo = nomeAlunoFinan.Codigo;


                        // botao "1" makes btPrincipal show the first phase of the new report card.
                        componentes(Token.ToString(), Fase.ToString(), Escola.ToString(), Etapa.ToString(), Curso.ToString(), Codigo.ToString(), "1");

                        OnAppearing();

                        // Closes the master menu so the detail page with the new report card is
                        // visible.
                        IsPresented = false;

                        txtRodape.Text = nomeAlunoFinan.Name;

                        ((ListView)sender).SelectedItem = null; // de-select the row
                    };

                    // tokenValido "False" on the first student means the session is invalid, and
                    // the check runs only when the array is not empty. With a null accept button,
                    // DisplayAlert returns false when "OK" is pressed, so the session is cleared
                    // after the alert is dismissed. The menu has already been built by then.
                    if (alunosJson.Count > 0 && (alunosJson[0].Value<string>("tokenValido") == "False"))
                    {

                        if (await DisplayAlert("O Token é inválido", "Reiniciar Sessão", null, "OK") == false)
                        {

                            Application.Current.Properties.Clear();
                            if (true)
                            {
                                try
                                {

                                    Navigation.InsertPageBefore(new Login("0"), Navigation.NavigationStack.First());
                                    await Navigation.PopToRootAsync(true);
                                }
                                catch
                                {

                                }

                            }
                        }
                    }
                }
                // The response is a single object, so it is wrapped in brackets to make a
                // one-element array that the loop can walk.
                if (tipo == "fase")
                {
                    foreach (var boletim in JArray.Parse("[" + content + "]"))
                    {
                        layoutBotoes.Children.Clear();
                        JToken fases = boletim["fases"];
                        string tokenvalido = boletim.Value<string>("tokenValido");

                        foreach (var fase in fases)
                        {
                            string descricao = fase.Value<string>("descricao");
                            string idfase = fase.Value<string>("fase");


                            // A match reloads that phase with botao "0", which keeps the
                            // description the caller already put on btPrincipal. If no description
                            // matches, nothing is reloaded, and if several match, each one starts
                            // its own request.
                            if (botao == descricao)
                            {
                                componentes(Application.Current.Properties["Token"].ToString(), idfase, Application.Current.Properties["Escola"].ToString(), Application.Current.Properties["Etapa"].ToString(), Application.Current.Properties["Curso"].ToString(), Application.Current.Properties["Codigo"].ToString(), "0");
                            }
                        }
                    }
                }


                // The response is again one object wrapped into a one-element array. The first
                // pass builds the header and phase list, and the second pass builds the rows.
                if (tipo == "boletim")
                {

                    JArray boletimJson = JArray.Parse("[" + content + "]");

                    //Cria Cabecalho com Apelido dos Compoentes
                    int cab = 0;
                    // Header and rows are cleared first, so loading another phase or student
                    // replaces the old table instead of adding to it.
                    cabecalho.Children.Clear();
                    NotList.Clear();


                    Label CabecalhoLabel = new Label
                    {
                        Text = "Disciplina",
                        HorizontalOptions = LayoutOptions.StartAndExpand,
                        WidthRequest = 150,
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = Color.Black,
                        FontSize = 11
                    };

                    // The 150-unit width of this label matches the description label in bolLayout,
                    // so the grade columns line up under the header.
                    cabecalho.Children.Add(CabecalhoLabel);


                    if (Device.OS == TargetPlatform.WinPhone)
                    {
                        CabecalhoLabel.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                    }
                    foreach (var boletim in boletimJson)
                    {

                        layoutBotoes.Children.Clear();
                        JToken fases = boletim["fases"];
                        string tokenvalido = boletim.Value<string>("tokenValido");
                        // The phase list is rebuilt from this response, so the action sheet always
                        // offers the phases of the report card now shown.
                        descriFases.Clear();
                        foreach (var fase in fases)
                        {
                            string descricao = fase.Value<string>("descricao");
                            string idfase = fase.Value<string>("fase");

                            descriFases.Add(new DescriFases(descricao));


                            // cab lets only the first phase reach this block. For phases A, B and
                            // C with botao "1", btPrincipal becomes "A"; with botao "0" its text
                            // does not change.
                            if (cab < 1)
                            {
                                if (botao == "1")
                                {
                                    btPrincipal.Text = descricao;
                                }
                                cab++;


                            }
                            // Each phase button stores its id in CommandParameter, which
                            // Botoes_Clicked reads to reload that phase.
                            Button btn = new Button
                            {
                                CommandParameter = idfase,
                                Text = descricao,

                                BackgroundColor = Color.FromHex("#542837"),
                                FontSize = 12,
                                TextColor = Color.White,
                                BorderColor = Color.FromHex("#754C5A"),
                                BorderWidth = 1
                            };
                            if ((Device.OS != TargetPlatform.WinPhone))
                            {
                                btn.HeightRequest = 30;
                            }


                            if (Device.OS == TargetPlatform.WinPhone)
                            {
                                btn.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                                btPrincipal.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                                layoutBotoes.Spacing = -22;
                            }

                            btn.Clicked += Botoes_Clicked;

                        }

                        JToken componentesJson = boletim["componentes"];
                        int y = 0;

                        foreach (var componente in componentesJson)
                        {
                            // The first component is skipped because y starts at 0, so the header
                            // has one column fewer than there are components. Each column is 38
                            // units wide, the same as a grade label in bolLayout.
                            if (y != 0)
                            {


                                StackLayout layoutCabecalho = new StackLayout
                                {

                                    HorizontalOptions = LayoutOptions.EndAndExpand,
                                    Spacing = 0,
                                    WidthRequest = 38,
                                    Padding = new Thickness(5, 5, 5, 5),

                                };


                                Label cabLabel = new Label
                                {
                                    Text = componente.Value<string>("componente"),
                                    HorizontalOptions = LayoutOptions.Center,
                                    VerticalOptions = LayoutOptions.Center,
                                    TextColor = Color.Black,
                                    FontSize = 11
                                };

                                if (Device.OS == TargetPlatform.WinPhone)
                                {
                                    cabLabel.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                                }
                                layoutCabecalho.Children.Add(cabLabel);


                                cabecalho.Children.Add(layoutCabecalho);


                            }
                            y++;
                        }



                    }

                    // Each discipline takes at most seven values in order. For example, values
                    // "7.5", "" and "8" give Nota1 "7.5", Nota2 "-" and Nota3 "8", and Nota4 to
                    // Nota7 stay "", so the row shows three grades. Values after the seventh are
                    // ignored.
                    foreach (var boletim in boletimJson)
                    {

                        JToken disciplinas = boletim["disciplinas"];

                        foreach (var disciplina in disciplinas)
                        {
                            int x = 0;
                            string Nota1 = "";
                            string Nota2 = "";
                            string Nota3 = "";
                            string Nota4 = "";
                            string Nota5 = "";
                            string Nota6 = "";
                            string Nota7 = "";
                            string Descri = "";

                            Descri = disciplina.Value<string>("descricao");
                            JToken valores = disciplina["valores"];
                            // x counts the values so the index checks below never read past the
                            // end of the array.
                            foreach (var valor in valores)
                            {
                                x++;
                            }
                            if (0 < x)
                            {
                                // A blank value becomes "-" so its column still shows and the
                                // later grades keep their places.
                                if (valores[0].Value<string>("valor") == "")
                                {
                                    Nota1 = "-";
                                }
                                else { Nota1 = valores[0].Value<string>("valor"); }
                            }

                            if (1 < x)
                            {
                                if (valores[1].Value<string>("valor") == "")
                                {
                                    Nota2 = "-";
                                }
                                else { Nota2 = valores[1].Value<string>("valor"); }

                            }
                            if (2 < x)
                            {
                                if (valores[2].Value<string>("valor") == "")
                                {
                                    Nota3 = "-";
                                }
                                else { Nota3 = valores[2].Value<string>("valor"); }
                            }

                            if (3 < x)
                            {
                                if (valores[3].Value<string>("valor") == "")
                                {
                                    Nota4 = "-";
                                }
                                else { Nota4 = valores[3].Value<string>("valor"); }
                            }

                            if (4 < x)
                            {
                                if (valores[4].Value<string>("valor") == "")
                                {
                                    Nota5 = "-";
                                }
                                else { Nota5 = valores[4].Value<string>("valor"); }
                            }
                            if (5 < x)
                            {
                                if (valores[5].Value<string>("valor") == "")
                                {
                                    Nota6 = "-";
                                }
                                else { Nota6 = valores[5].Value<string>("valor"); }
                            }
                            if (6 < x)
                            {
                                if (valores[6].Value<string>("valor") == "")
                                {
                                    Nota7 = "-";
                                }
                                else { Nota7 = valores[6].Value<string>("valor"); }
                            }


                            NotList.Add(new BolNot(Descri, Nota1, Nota2, Nota3, Nota4, Nota5, Nota6, Nota7));
                        }

                        // When there are no disciplines, one blank row is added so the list shows
                        // an empty line instead of nothing.
                        if (NotList.Count == 0)
                        {
                            NotList.Add(new BolNot("", "", "", "", "", "", "", ""));
                        }

                        // This runs once per element of boletimJson, which here is always one,
                        // since the content was wrapped into a single-element array.
                        this.BindingContext = NotList;
                        list.ItemsSource = NotList;
                        list.HasUnevenRows = true;
                        list.VerticalOptions = LayoutOptions.FillAndExpand;
                        list.ItemTemplate = new DataTemplate(typeof(bolLayout));

                    }

                    // This check runs only on WinPhone. Dismissing the alert clears the session
                    // and removes the top page of the navigation stack.
                    if (((Device.OS == TargetPlatform.WinPhone)) && (boletimJson[0].Value<string>("tokenValido") == "False"))
                    {
                        if (await DisplayAlert("O Token é inválido", "Reiniciar Sessão", null, "OK") == false)
                        {

                            Application.Current.Properties.Clear();
                            if (true)
                            {
                                int count = Navigation.NavigationStack.Count();
                                Navigation.RemovePage(Navigation.NavigationStack[count - 1]);
                            }
                        }
                    }

                }
                content = null;
            }
            catch
            {
                // The alert is awaited, but the pop to root that follows it is not.
                await DisplayAlert("Erro", "Opps aconteceu um erro inesperado, tente novamente !", "OK");
                Navigation.PopToRootAsync();
            }

            return result;

        }


        /// <summary>
        /// Reloads the phase whose id the tapped button carries, saves that id as the current Fase
        /// and shows the button's text on btPrincipal. botao "0" is passed so the "boletim" branch
        /// does not overwrite this text with the first phase.
        /// </summary>
        void Botoes_Clicked(object sender, EventArgs e)
        {
            var button = sender as Button;

            Object fase = button.CommandParameter;
            string Texto = button.Text;

            Application.Current.Properties["Fase"] = fase;
            componentes(Application.Current.Properties["Token"].ToString(), fase.ToString(), Application.Current.Properties["Escola"].ToString(), Application.Current.Properties["Etapa"].ToString(), Application.Current.Properties["Curso"].ToString(), Application.Current.Properties["Codigo"].ToString(), "0");

            btPrincipal.Text = Texto.ToString();


        }
    }


    /// <summary>
    /// Builds each report card row in code every time the cell receives a new BolNot. The
    /// properties are read through dynamic, so a bound object without Descricao or Not1 to Not7
    /// fails at run time.
    /// </summary>
    public class bolLayout : ViewCell
    {
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            //a celula solta da lista fica sem dados
            if (BindingContext == null) return;

            dynamic notas = BindingContext;

            var linha = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(5, 10, 5, 10),
                Children =
                {
                    new Label { Text = notas.Descricao, WidthRequest = 150, HorizontalOptions = LayoutOptions.StartAndExpand, TextColor = Color.Black, FontSize = 11 }
                }
            };
            // Grades are always filled from Not1 onward, so skipping empty strings drops only the
            // trailing unused columns and never moves a grade into another column.
            foreach (string nota in new[] { notas.Not1, notas.Not2, notas.Not3, notas.Not4, notas.Not5, notas.Not6, notas.Not7 })
            {
                if (nota != "")
                {
                    linha.Children.Add(new Label { Text = nota, WidthRequest = 38, HorizontalTextAlignment = TextAlignment.Center, TextColor = Color.Black, FontSize = 11 });
                }
            }

            // The row is rebuilt and replaced on every binding change, so a recycled cell never
            // keeps labels from an earlier row.
            View = linha;
        }
    }
}
