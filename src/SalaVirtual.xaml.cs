/*
 * Shows a virtual classroom screen with two lists: a side menu of the school's students, and a
 * detail list of classroom posts for the student currently chosen. The constructor reads the saved
 * student, school, stage and class from Application.Current.Properties and, if the device is
 * online, starts two GetAsync calls. The call tagged "aluno" builds the menu, and the call tagged
 * "SalaVirtual" fills the posts list. Picking a student in the menu writes that student's fields
 * back into the same properties and reloads the posts, so that dictionary is the state shared by
 * the constructor, the handlers and other pages. Neither load is awaited, so they can finish in
 * either order.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers; 
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.Linq;
using Plugin.Connectivity;
using Plugin.Geolocator;

namespace App1
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SalaVirtual : MasterDetailPage
    {

        /*ALUNOS USADOS*/
        List<NomeAlunoSalaV> AlunosListSalaV = new List<NomeAlunoSalaV>();
        /// <summary>
        /// Rows shown in the posts list. Each "SalaVirtual" load clears and refills this one
        /// instance, then assigns it to the list again.
        /// </summary>
        List<SalaVirtualList> salavirtualListCont = new List<SalaVirtualList>();
        //a lista da sala virtual ganha o evento de selecao uma vez so, na primeira carga
        bool listaLigada;

        public SalaVirtual(string token)
        {
            InitializeComponent();

            base.OnAppearing();

            // Starts with the menu closed, so the posts list is what shows first.
            IsPresented = false;

            if (Device.OS == TargetPlatform.Android)
            {
                // Hides the back arrow on Android only, so leaving this page goes through the
                // logout image in the menu.
                NavigationPage.SetHasBackButton(this, false);
            }

            /* CURRENT STORAGE*/
            object NomeAluno = Application.Current.Properties["NomeAluno"];
            // Each key must already exist: the dictionary indexer throws KeyNotFoundException on a
            // missing key, and a null value fails at the ToString calls below.
            object Codigo = Application.Current.Properties["Codigo"];
            object Escola = Application.Current.Properties["Escola"];
            object Etapa = Application.Current.Properties["Etapa"];
            object Turma = Application.Current.Properties["Turma"];

            /*FIM CURRENT STORAGE*/

            if (CrossConnectivity.Current.IsConnected)
            {
                // Both calls are async void and not awaited, so the constructor returns before any
                // data arrives. Errors inside them are handled by GetAsync's own catch.
                alunos(token, Escola.ToString());
                sVirtual(token, Escola.ToString(),
                    Etapa.ToString(),
                    Turma.ToString(),
                    Codigo.ToString());
            }
            else{
                
                // The alert is not awaited, so the footer below is still filled while it shows.
                DisplayAlert("Erro", "Verifique sua Conexão com a internet", "OK");
                
            }


            txtRodape.Text = NomeAluno.ToString();

        }

        /// <summary>
        /// Asks for the school's student list. The "aluno" branch of GetAsync turns the reply into
        /// the side menu.
        /// </summary>
        public async void alunos(string token, string escola)
        {
            await GetAsync("aluno", "https://api.portalescolar.example/PortalAPI/Aluno/Lista/json?token=" + token + "&escola=" + escola ?? "");
        }

        public async void sVirtual(string token, string escola, string etapa, string turma, string codigo)
        {
            
            // The spinner is hidden only after GetAsync returns. GetAsync catches its own errors,
            // so this also happens when the load fails.
            activ.IsRunning = true;
            ActivityIndicatorLayout.IsVisible = true;
            // Always asks for the first page of five posts.
            await GetAsync("SalaVirtual", "https://api.portalescolar.example/PortalAPI/Aluno/SalaVirtual/json?token="
                + token + "&escola="
                + escola + "&etapa="
                + etapa + "&turma="
                + turma + "&codigo=" 
                + codigo + 
                "&qtde=5&pagina=1");
            activ.IsRunning = false;
            ActivityIndicatorLayout.IsVisible = false;
        }

        /// <summary>
        /// Downloads a JSON array from endereco and branches on tipo. Only "aluno" and
        /// "SalaVirtual" are acted on, and any other value just parses the array. Any failure in
        /// the try block, such as a network error, a body that is not a JSON array or a bad field,
        /// goes to the catch at the end.
        /// </summary>
        public async Task<List<string>> GetAsync(string tipo, string endereco)
        {
            List<string> lista = new List<string>();

            try
            {
                var url = string.Format(endereco);
                // A fresh client is made for each call and disposed when the try block ends.
                using var client = new HttpClient();

                client.DefaultRequestHeaders.Add("User-Agent", "Other");

                // The status code is not checked. An error body that is not a JSON array makes
                // JArray.Parse throw, which lands in the catch.
                HttpResponseMessage response = await client.GetAsync(url);
                var content = await response.Content.ReadAsStringAsync();


                JArray array = JArray.Parse(content);

                if (tipo == "aluno")
                {

                    // Value<string> gives null for a field the object lacks, so a student with
                    // missing fields is still added, with nulls.
                    foreach (JToken o in array)
                    {



                        string nomeA = o.Value<string>("nome");
                        string codigoA = o.Value<string>("codigo");
                        // The photo address is built from the student's encryptURL field and is
                        // used as the ImageCell source in the menu.
                        string imageA = "http://api.portalescolar.example/PortalAPI/AlunoFoto/appFoto?encryptURL=" + o.Value<string>("encryptURL");
                        string etapaA = o.Value<string>("etapa");
                        string cursoA = o.Value<string>("curso");
                        string turmaA = o.Value<string>("turma");
                        string nomeCursoA = o.Value<string>("nomeCurso");
                        string nomeTurmaA = o.Value<string>("nomeTurma");

                        AlunosListSalaV.Add(new NomeAlunoSalaV
                        (
                            nomeA, codigoA, 
                            imageA, etapaA, cursoA, turmaA, nomeCursoA, nomeTurmaA)
                        );
                    }

                    // ImageCell derives from TextCell, so the TextCell text and detail properties
                    // apply to it. They bind to Name and Codigo on NomeAlunoSalaV.
                    DataTemplate template = new DataTemplate(typeof(ImageCell));
                    template.SetBinding(TextCell.TextProperty, "Name");
                    template.SetBinding(TextCell.DetailProperty, "Codigo");
                    template.SetValue(TextCell.TextColorProperty, Color.White);
                    template.SetValue(TextCell.DetailColorProperty, Color.White);
                    template.SetBinding(ImageCell.ImageSourceProperty, "Image");


                    // The menu is empty until this reply is parsed. The list and the logout bar
                    // are added to Menu only here.
                    var listView = new ListView
                    {
                        ItemsSource = AlunosListSalaV,
                        ItemTemplate = template,
                        BackgroundColor = Color.FromHex("#A56501")
                    };



                    var sairImg = new Image
                    {
                        Source = "sair",
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        HeightRequest = 15,
                    };

                    var stackMenu = new StackLayout
                    {
                        Spacing = 50,
                        Padding = new Thickness(10, 10, 10, 10),
                        VerticalOptions = LayoutOptions.EndAndExpand,
                        BackgroundColor = Color.FromHex("#A56501"),
                        Orientation = StackOrientation.Horizontal,
                        Children = {
                            sairImg,
                        }
                    };


                    Menu.Children.Add(listView);
                    Menu.Children.Add(stackMenu);

                    // Logout clears every stored property, saves the now empty dictionary and
                    // stops location listening, none of it awaited, and then returns to Login.
                    var tapGestureRecognizer = new TapGestureRecognizer();
                    tapGestureRecognizer.Tapped += async (sender, e) =>
                    {

                        /* Descartar Storage*/
                            Application.Current.Properties.Clear();
                            Application.Current.SavePropertiesAsync();
                            CrossGeolocator.Current.StopListeningAsync();
                            /* Fim Descartar Storage*/

                            try
                            {
                                // Inserting Login beneath the first page and then popping to root
                                // makes Login the new root, which removes every page above it.
                                // Navigation errors are swallowed.
                                Navigation.InsertPageBefore(new Login("0"), Navigation.NavigationStack.First());
                                await Navigation.PopToRootAsync(true);
                            }
                            catch
                            {
                                
                            }


                    };

                    sairImg.GestureRecognizers.Add(tapGestureRecognizer);


                    listView.ItemSelected += async (sender, e) =>
                    {
                        // Clearing the selection at the end of this handler fires it again with a
                        // null item, which this check skips.
                        if (e.SelectedItem != null)
                        {


                            NomeAlunoSalaV aluno = e.SelectedItem as NomeAlunoSalaV;


                            // Overwriting these keys makes later loads, and other pages that read
                            // them, use the newly chosen student.
                            Application.Current.Properties["NomeAluno"] = aluno.Name;
                            Application.Current.Properties["Codigo"] = aluno.Codigo;
                            Application.Current.Properties["Curso"] = aluno.Curso;
                            Application.Current.Properties["Etapa"] = aluno.Etapa;
                            Application.Current.Properties["Turma"] = aluno.Turma;
                            Application.Current.Properties["Foto"] = aluno.Image;
                            Application.Current.Properties["NomeCurso"] = aluno.NomeCurso;
                            Application.Current.Properties["NomeTurma"] = aluno.NomeTurma;

                            // Token and school still come from the stored properties. Only stage,
                            // class and code change with the selection. The reload runs without
                            // being awaited.
                            sVirtual(
                                Application.Current.Properties["Token"].ToString(),
                                Application.Current.Properties["Escola"].ToString(),
                                aluno.Etapa.ToString(),
                                aluno.Turma.ToString(),
                                aluno.Codigo.ToString()
                                );

                            txtRodape.Text = aluno.Name;

                            base.OnAppearing();

                            // Closes the menu so the reloaded posts are in view.
                            IsPresented = false;


                            ((ListView)sender).SelectedItem = null; //DESELECIONAR ITEM

                        }

                    };

                    // The server marks a bad token through tokenValido on the first element. With
                    // a null accept button and "OK" as cancel, DisplayAlert returns false when OK
                    // is tapped, so the branch runs once the alert is dismissed.
                    if (array.Count > 0 && array[0].Value<string>("tokenValido") == "False")
                    {
                        if (!await DisplayAlert("O Token é inválido", "Reiniciar Sessão", null, "OK"))
                        {
                            Application.Current.Properties.Clear(); 
                            Navigation.InsertPageBefore(new Login("0"), Navigation.NavigationStack.First()); 
                            Navigation.PopToRootAsync(true);
                        }
                    }
                }

                if (tipo == "SalaVirtual")
                {
                    //SALAV

                    salavirtualListCont.Clear();

                    foreach (JToken o in array)
                    {
                        
                            string dataPublicacao = o.Value<string>("dataPublicacao");
                            string titulo = o.Value<string>("titulo");
                            string nomeDisciplina = o.Value<string>("nomeDisciplina");
                            string link = o.Value<string>("url");
                            string prazo = o.Value<string>("prazo");

                        // Posts with no publication date are left out.
                        if (dataPublicacao != "" && dataPublicacao != null)
                        {
                            // The header joins the first five characters of the date with the
                            // discipline. For example, "ABCDEFG" and "X" give "ABCDE - X". A date
                            // shorter than five characters makes Substring throw, which sends the
                            // whole load to the catch.
                            salavirtualListCont.Add(new SalaVirtualList(
                                dataPublicacao.Substring(0, 5) + " - " + nomeDisciplina, titulo, link, prazo));

                        }


                    }


                if (salavirtualListCont.Count == 0)
                {
                    // Placeholder row with an empty Url, so selecting it opens nothing because of
                    // the Url check below.
                    salavirtualListCont.Add(new SalaVirtualList(
                        "",
                        "Nenhum conteúdo encontrado", "", ""));
                }

                list.ItemsSource = salavirtualListCont;
                list.HasUnevenRows = true;
                // Each row is built by salaVirtualLayout, which reads Title, Description and
                // Prazo.
                list.ItemTemplate = new DataTemplate(typeof(salaVirtualLayout));

                    // Without the flag, every student switch would add another handler, and one
                    // tap would push the Web page several times.
                    if (!listaLigada)
                        list.ItemSelected += async (sender, e) =>
                        {
                            if (e.SelectedItem != null)
                            {
                                SalaVirtualList sala = (SalaVirtualList)e.SelectedItem;
                                if (sala.Url != "")
                                {
                                    // Opens the post's link in the Web page.
                                    await Navigation.PushAsync(new Web(sala.Url));
                                }

                                ((ListView)sender).SelectedItem = null; //DESELECIONAR ITEM

                            }

                        };
                    listaLigada = true;

                    // On Windows Phone a bad token only removes the top page after clearing
                    // properties, rather than putting Login at the root.
                    if(Device.OS == TargetPlatform.WinPhone)
                    {
                        if (array.Count > 0 && array[0].Value<string>("tokenValido") == "False")
                        {
                            if (!await DisplayAlert("O Token é inválido", "Reiniciar Sessão", null, "OK"))
                            {
                                Application.Current.Properties.Clear(); 
                                int total = Navigation.NavigationStack.Count();
                                Navigation.RemovePage(Navigation.NavigationStack[total - 1]);
                            }
                        }
                    }
                    

                    

                }
                array = null;


            }
            catch
            {
                // Any failure shows an alert, which is not awaited, and pops to the root page.
                DisplayAlert("Erro", "Opps aconteceu um erro inesperado, tente novamente !", "OK");
                Navigation.PopToRootAsync();
            }



            return lista;
        }

        /// <summary>
        /// Immutable row of the posts list. Title is the date and discipline header, Description
        /// the post title, Url the link to open, and Prazo the deadline text.
        /// </summary>
        public class SalaVirtualList
        {
            public SalaVirtualList(string title, string description, string url, string prazo)
            {
                Title = title;
                Description = description;
                Url = url;
                Prazo = prazo;
            }

            public string Title { get; private set; }
            public string Description { get; private set; }
            public string Url { get; private set; }
            public string Prazo { get; private set; }
        }

        /// <summary>
        /// Immutable student record. The menu binds Name, Codigo and Image, and the remaining
        /// fields are copied into the stored properties when the student is picked.
        /// </summary>
        public class NomeAlunoSalaV
        {
            public NomeAlunoSalaV(string name, string codigo, string image, string etapa, string curso, string turma, string nomeCurso, string nomeTurma)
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
    }

    public class salaVirtualLayout : ViewCell
    {
        /// <summary>
        /// Builds the cell's view in code every time the cell gets a new row, instead of using
        /// bindings.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            //a celula solta da lista fica sem dados
            if (BindingContext == null) return;

            // With dynamic, any object with Title, Description and Prazo works. A row type without
            // one of them throws at run time when the label is built.
            dynamic sala = BindingContext;

            // Replaces the whole view on each rebind, so a recycled cell never keeps the previous
            // row's labels.
            View = new StackLayout
            {
                Spacing = 0,
                Padding = new Thickness(5, 10, 5, 10),
                Children =
                {
                    new Label { Text = sala.Title, TextColor = Color.Gray, FontAttributes = FontAttributes.Bold },
                    new Label { Text = sala.Description, TextColor = Color.Gray },
                    new Label { Text = sala.Prazo, TextColor = Color.Gray, FontSize = 11 }
                }
            };
        }
    }
}
