/*
 * Lists a school's students from a web API, with a switch per student that turns location sharing
 * on or off and an indicator showing whether sharing is on. The page and each row share state only
 * through Application.Current.Properties: a "GPS"+code key marks each student switched on,
 * "CodigoGps" holds the last code switched on or is empty, and "retirar" asks for a reload. A
 * row's switch writes these keys and, when turned on, finds its page and calls localizacao to
 * start position updates. The page's two timers read the keys to animate the indicator, and to
 * reload the list and stop updates.
 */
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Newtonsoft.Json.Linq;
using Plugin.Connectivity;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace App1
{
    public partial class EstouChegando : ContentPage
    {
        private int desativar;

        public EstouChegando()
        {
            {
                InitializeComponent();

                // Seeds CodigoGps as empty so the indicator starts in the off state and the
                // refresh timer's read of the key finds it.
                if (!Application.Current.Properties.ContainsKey("CodigoGps"))
                {
                    Application.Current.Properties["CodigoGps"] = "";
                }
                var locator = CrossGeolocator.Current;

                // Every second, a non-empty CodigoGps swaps Lig and Lig1 so the indicator blinks,
                // and an empty one shows only Des. The timer stops once the key is removed or the
                // page has left the navigation stack.
                Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                {
                    if (Application.Current.Properties.ContainsKey("CodigoGps"))
                    {
                        if (Application.Current.Properties["CodigoGps"].ToString() != "")
                        {
                            // From the off state the first tick hides Des and shows Lig; later
                            // ticks alternate, so a code set before tick 1 gives Lig, Lig1, Lig on
                            // ticks 1, 2 and 3.
                            if (Des.IsVisible)
                            {
                                Lig.IsVisible = true;
                                Des.IsVisible = false;
                                Lig1.IsVisible = false;
                            }
                            else if (Lig.IsVisible)
                            {
                                Lig1.IsVisible = true;
                                Lig.IsVisible = false;
                            }
                            else if (Lig1.IsVisible)
                            {
                                Lig.IsVisible = true;
                                Lig1.IsVisible = false;
                            }


                        }
                        else
                        {
                            Des.IsVisible = true;
                            Lig.IsVisible = false;
                            Lig1.IsVisible = false;
                        }

                        return Navigation.NavigationStack.Contains(this);
                    }
                    else
                    {
                        return false;
                    }
                });
                if (Device.OS == TargetPlatform.Android)
                {
                    NavigationPage.SetHasBackButton(this, false);
                }

                // The indexer throws KeyNotFoundException for a missing key, so these reads need
                // NomeAluno, Escola and Token stored before the page is built.
                var NomeAluno = Application.Current.Properties["NomeAluno"].ToString();

                string Escola = Application.Current.Properties["Escola"].ToString();
                string Token = Application.Current.Properties["Token"].ToString();
                // Both coordinates start as "0"; they are what the refresh timer hands to
                // desativarGps unless newer values are stored in the meantime.
                Application.Current.Properties["Latitude"] = "0";
                Application.Current.Properties["Longitude"] = "0";

                // Not awaited: alunos is async void, so the constructor goes on while the request
                // runs and the list fills in later.
                alunos(Token, Escola.ToString());

                Gps gps = new Gps();

                // Position updates on the shared locator go to this Gps object's handler once
                // localizacao starts listening.
                locator.PositionChanged += gps.locator_PositionChanged;

                // Every three seconds a "retirar" key asks for a refresh; the list is reloaded,
                // and if no code is left, listening stops and the shutdown is reported. The key is
                // then removed so each request runs once. A request made just before the page is
                // left is still handled on the next tick, then the timer stops.
                Device.StartTimer(TimeSpan.FromSeconds(3), () =>
                {
                    if (Application.Current.Properties.ContainsKey("retirar"))
                    {
                        alunos(Token, Escola.ToString());
                        if (Application.Current.Properties["CodigoGps"].ToString() == "")
                        {
                            // Not awaited, so the shutdown report below does not wait for
                            // listening to stop.
                            locator.StopListeningAsync();


                            var Latitude = Application.Current.Properties["Latitude"].ToString();
                            var Longitude = Application.Current.Properties["Longitude"].ToString();
                            var Token1 = Application.Current.Properties["Token"].ToString();
                            var Escola1 = Application.Current.Properties["Escola"].ToString();
                            Gps gpsDesativar = new Gps();
                            gpsDesativar.desativarGps(Latitude, Longitude, Token1, Escola1, Application.Current.Properties["CodigoGps"].ToString());


                        }

                        Application.Current.Properties.Remove("retirar");




                    }

                    return Navigation.NavigationStack.Contains(this);
                });


            }




            // Clearing the selection raises ItemSelected again with a null item, which the check
            // returns on; it also lets the same row be tapped again.
            list.ItemSelected += async (sender, e) =>
            {
                if (e.SelectedItem == null)
                    return;
                ((ListView)sender).SelectedItem = null;
            };
        }

        /// <summary>
        /// Async void, so a failed request or parse is caught here and told to the user.
        /// </summary>
        public async void alunos(String token, String escola)
        {


            try
            {
                // Exceptions from the request, from a body that is not a JSON array or from the
                // list binding all surface here; the list GetAsync returns is not used.
                await GetAsync("aluno", "https://api.escola-app.example/EscolaAPI/Aluno/Lista/json?token=" + token + "&escola=" + escola + "" ?? "");
            }
            catch
            {
                DisplayAlert("Erro", "Opps aconteceu um erro inesperado, tente novamente !", "OK");
            }
        }

        /// <summary>
        /// Row model for one student; LayoutDinamicoGPS reads Name, Codigo, Image and Ativo by name
        /// through dynamic, so renaming these properties breaks the rows.
        /// </summary>
        public class NomeAlunoEstouChegando
        {

            public NomeAlunoEstouChegando(string name, string codigo, string image, string etapa, string curso, string turma, bool ativo)
            {
                Name = name;
                Codigo = codigo;
                Image = image;
                Etapa = etapa;
                Curso = curso;
                Turma = turma;
                Ativo = ativo;
            }

            public string Name { get; set; }
            public string Codigo { get; set; }
            public string Image { get; set; }
            public string Etapa { get; set; }
            public string Curso { get; set; }
            public string Turma { get; set; }
            public Boolean Ativo { get; set; }
        }

        List<NomeAlunoEstouChegando> AlunosListEstouchegando = new List<NomeAlunoEstouChegando>();


        /// <summary>
        /// The response status is not checked; the body still goes to JArray.Parse, which throws
        /// unless it is a JSON array.
        /// </summary>
        public async Task<List<string>> GetAsync(string tipo, string endereco)
        {
            var uri = string.Format(endereco);
            using HttpClient hc = new HttpClient();
            hc.DefaultRequestHeaders.Add("User-Agent", "Other");

            HttpResponseMessage response = await hc.GetAsync(uri);

            var body = await response.Content.ReadAsStringAsync();
            var parsed = JArray.Parse(body);
            // A new list each load, filled with no await in between: the ListView sees a new source,
            // and a load that overlaps another does not add to its rows.
            AlunosListEstouchegando = new List<NomeAlunoEstouChegando>();
            List<string> lista = new List<string>();
            bool complete = false;

            foreach (var elem in parsed)
            {
                complete = false;
                var NAME = elem.Value<string>("nome");
                var CODIGO = elem.Value<string>("codigo");
                var IMAGE = "https://api.escola-app.example/EscolaAPI/AlunoFoto/appFoto?encryptURL=" + elem.Value<string>("encryptURL");
                var ETAPA = elem.Value<string>("etapa");
                var CURSO = elem.Value<string>("curso");
                var TURMA = elem.Value<string>("turma");

                // Ativo mirrors whether a GPS key for this code is stored, since the inner test
                // repeats the same ContainsKey. E.g. code 17 with GPS17 stored gives a row whose
                // switch shows on.
                if (Application.Current.Properties.ContainsKey("GPS" + CODIGO))
                {
                    var compartilhado = Application.Current.Properties.ContainsKey("GPS" + CODIGO);
                    if (compartilhado.ToString() == "True")
                    {

                        complete = true;
                    }
                }
                AlunosListEstouchegando.Add(new NomeAlunoEstouChegando(NAME, CODIGO, IMAGE, ETAPA, CURSO, TURMA, complete));


            }

            this.BindingContext = AlunosListEstouchegando;

            list.ItemsSource = AlunosListEstouchegando;
            list.ItemTemplate = new DataTemplate(typeof(LayoutDinamicoGPS));

            // Only the first element's tokenValido is checked, as the string "False"; an empty
            // array skips the check.
            if (parsed.Count > 0 && parsed[0].Value<string>("tokenValido") == "False")
            {
                // With no accept button, tapping OK returns false, so the session is reset once
                // the alert is dismissed.
                bool resposta = await DisplayAlert("O Token é inválido", "Reiniciar Sessão", null, "OK");
                if (!resposta)
                {
                    // Clearing every property also drops CodigoGps, so the indicator timer stops
                    // on its next tick.
                    Application.Current.Properties.Clear();

                    // Login is put below the current root, so PopToRootAsync removes every other
                    // page and leaves Login alone on the stack.
                    Navigation.InsertPageBefore(new Login("0"), Navigation.NavigationStack.First());
                    Navigation.PopToRootAsync(true);
                }
            }


            return lista;
        }
        internal void localizacao()
        {
            var locator = CrossGeolocator.Current;


            locator.DesiredAccuracy = 50;

            // Starts continuous updates with a 20-second minimum interval and no minimum distance,
            // reaching the Gps handler attached in the constructor; each switch turned on calls
            // this again.
            locator.StartListeningAsync(TimeSpan.FromMilliseconds(20000), 0, false);


            // A one-off read with a 20-second timeout; its continuation runs on the caller's
            // synchronization context, so localizacao must be called from the UI thread, as the
            // switch handler does.
            locator.GetPositionAsync(TimeSpan.FromMilliseconds(20000), null, false).ContinueWith(t =>
            {

                if (t.IsFaulted)
                {
                }
                else if (t.IsCanceled)
                {
                    DisplayAlert("", "Error : The geolocation has got canceled !", "ok");
                }
                else
                {

                    Device.BeginInvokeOnMainThread(() =>
                    {

                    });
                }


            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }

    /// <summary>
    /// Builds each row's view in code whenever its binding changes: photo, name and a switch that
    /// stores sharing state for that student.
    /// </summary>
    public class LayoutDinamicoGPS : ViewCell
    {
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            //a celula solta da lista fica sem dados
            if (BindingContext == null) return;

            dynamic aluno = BindingContext;
            string codigo = aluno.Codigo;

            var nome = new Label
            {
                Text = aluno.Name,
                TextColor = Color.Gray,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Center
            };
            // IsToggled is set before the handler is attached, so building a row that is already
            // on does not fire Toggled or start listening again.
            var ativo = new Switch { IsToggled = aluno.Ativo };

            //liga ou desliga o compartilhamento da posicao para este aluno
            ativo.Toggled += (sender, e) =>
            {
                if (e.Value)
                {
                    // Turning on marks the student and makes this code the current one, which sets
                    // the indicator blinking.
                    Application.Current.Properties["GPS" + codigo] = codigo;
                    Application.Current.Properties["CodigoGps"] = codigo;
                    Element pagina = Parent;
                    // Walks up from the cell until it reaches the page; the cell must sit inside
                    // an EstouChegando, or the walk runs past the root.
                    while (!(pagina is EstouChegando))
                    {
                        pagina = pagina.Parent;
                    }
                    ((EstouChegando)pagina).localizacao();
                }
                else
                {
                    Application.Current.Properties.Remove("GPS" + codigo);
                    // Sharing is shut down only when no GPS key remains; CodigoGps does not match
                    // the prefix. E.g. with GPS5 and GPS9 stored, switching 9 off leaves GPS5, so
                    // CodigoGps and retirar are untouched; switching 5 off then clears CodigoGps
                    // and sets retirar for the page's refresh timer.
                    if (!Application.Current.Properties.Keys.Any(k => k.StartsWith("GPS")))
                    {
                        Application.Current.Properties["CodigoGps"] = "";
                        Application.Current.Properties["retirar"] = "1";
                    }
                }
            };

            // The view is replaced on every binding change, so a reused cell shows the new
            // student's photo, name and switch.
            View = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(5, 10, 5, 10),
                Children = { new Image { Source = aluno.Image, HeightRequest = 40 }, nome, ativo }
            };
        }
    }
}
