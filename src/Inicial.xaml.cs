/*
 * Runs the app's home screen, a master-detail page whose side menu lists the students tied to the
 * session token and whose main area holds one tile per feature, each opening another page when the
 * device is online. The constructor plays the first-run tutorial animation, wires the tile taps
 * and starts three polling timers. It then calls alunos and notificacoesCare, which both feed
 * GetAsync; that method branches on its tipo argument to parse the JSON reply and update tiles,
 * badges, the side menu and the header. Application.Current.Properties acts as the shared session
 * store: Token, Codigo, Escola, NomeAluno, Foto and the other keys written by the "aluno" branch
 * or by a menu selection are read back by the timers, the tap handlers and topoApp. The order of
 * events matters: Codigo must already hold a student code when the page is built, because the
 * "aluno" branch looks for that code to load the rest of the session, the header and the access
 * flags.
 */
using System;
using System.Net.Http;
using System.Linq;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using Plugin.Connectivity;

namespace App1
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Inicial : MasterDetailPage
    {
        /// <summary>
        /// Counts offline GetAsync calls. GetAsync resets it to 0 whenever the device is connected,
        /// and it only tries a request while the counter is 0. The first offline call raises it to
        /// 1, and later offline calls then skip the request block entirely until connectivity
        /// returns.
        /// </summary>
        int conexao = 0;
        /// <summary>
        /// Makes sure the invalid-token alert in GetAsync appears at most once for this page
        /// instance, because it is raised before the alert and never lowered.
        /// </summary>
        int contToken = 0;

        /// <summary>
        /// Backs the side-menu ListView. The "aluno" branch of GetAsync clears it and refills it
        /// with one entry per student in the reply.
        /// </summary>
        List<NomeAlunoInicial> AlunosListInicial = new List<NomeAlunoInicial>();

        /// <summary>
        /// Holds the open financial entries handed to the Financeiro page. GetFinanc clears it
        /// before each fill, so repeated taps on Fin do not pile up rows.
        /// </summary>
        List<Financeiro.FinanceiroList> ListFinanceiroIni = new List<Financeiro.FinanceiroList>();
        List<Notif> qtdNotf = new List<Notif>();
        /// <summary>
        /// Holds the last Codigo for which the one-second timer ran acesso. It starts empty, so the
        /// first tick with a deep enough stack always loads access flags. For example, with Codigo
        /// "123" the first tick sees "" != "123", calls acesso and stores "123", and later ticks
        /// skip until the code changes. The menu-selection handler also writes it, so the timer
        /// does not repeat the acesso call that handler already made.
        /// </summary>
        string cod = "";

        /// <summary>
        /// Describes one side-menu row and is immutable after construction. The DataTemplate built
        /// in GetAsync binds to the property names Name, Codigo and Image by string, so renaming
        /// them would blank the cells without a compile error. The selection handler reads the
        /// remaining fields back into the session properties.
        /// </summary>
        public class NomeAlunoInicial
        {
            public NomeAlunoInicial(string name, string codigo, string image, string etapa, string curso, string turma, string nomeCurso, string nomeTurma)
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
        /// Wraps a single quantity string that is set once in the constructor and only read after
        /// that.
        /// </summary>
        public class Notif
        {
            public Notif(string qtd)
            {
                Qtd = qtd;
            }
            public string Qtd { get; private set; }
        }

        /// <summary>
        /// Builds the page and kicks off the loading. It needs the keys variavelButtonEsconde,
        /// Token and Codigo to exist in Application.Current.Properties, because the indexer throws
        /// KeyNotFoundException on a missing key and nothing here catches it. The escola argument
        /// is the school passed to every request started from here.
        /// </summary>
        public Inicial(string escola)
        {
            InitializeComponent();

            // On iOS the size string from the platform IClipBoard service is kept under
            // alturaDispositivo. Nothing in this file reads it back.
            if (Device.OS == TargetPlatform.iOS)
            {
                string dataSize = DependencyService.Get<IClipBoard>().dispositivoSize();
                Application.Current.Properties["alturaDispositivo"] = dataSize;
            }


            // A stored "0" shows variavelButtonEsconde, and its click hides the Com tile. Any
            // other value hides the button instead, and Com keeps its XAML visibility.
            if (Application.Current.Properties["variavelButtonEsconde"].ToString() == "0")
            {
                variavelButtonEsconde.IsVisible = true;
                variavelButtonEsconde.Clicked += delegate
                {

                    Com.IsVisible = false;
                };
            }
            else
            {
                variavelButtonEsconde.IsVisible = false;
            }


            // Android hides the navigation back arrow for this page. tutOk gets width 50 here and
            // again in the next check, which covers every platform except WinPhone.
            if (Device.OS == TargetPlatform.Android)
            {
                NavigationPage.SetHasBackButton(this, false);
                tutOk.WidthRequest = 50;
                
            }
            if (Device.OS != TargetPlatform.WinPhone)
            {
                tutOk.WidthRequest = 50;
            }
            if (Device.OS == TargetPlatform.iOS)
            {
                // Only the iOS tutorial text is replaced in code; other platforms keep the text
                // from XAML.
                txtTut.Text = "Arraste em qualquer tela para poder ver a barra lateral";
            }

            // tutInicial drives the tutorial overlay: "0" shows it and anything else hides it.
            // When the key is missing it is created as 0 and saved, and LaytutIni keeps its XAML
            // visibility for this first build.
            if(Application.Current.Properties.ContainsKey("tutInicial"))
            {
                if(Application.Current.Properties["tutInicial"].ToString() == "0")
                {
                    LaytutIni.IsVisible = true;
                }
                else
                {
                    LaytutIni.IsVisible = false;
                }
            }
            else
            {
                // The flag is stored as an int here and in the tap handler, while every check
                // compares its ToString() with "0". Both the int 0 and the string "0" therefore
                // count as showing the tutorial.
                Application.Current.Properties["tutInicial"]= 0;
                Application.Current.SavePropertiesAsync();
            }
          

            // Sets the tutorial images and starts the hand, stripe and menu animations right away.
            // A one-shot timer replays the menu and hand animations five seconds later, with
            // platform-specific timing.
            if (Application.Current.Properties["tutInicial"].ToString() == "0")
            {
                imgFundo.Source= "celIOS1.png";
                imgMenu.Source = "celIOS2.png";
                imgCell.Source = "celIOS.png";
                imgMao.Source = "mao.png";
                arrasteTarja();
                arrasteMao();
                arrasteMenu();

                // Every callback returns false, so each timer fires once. On Android the nested
                // timers give a fixed schedule: the menu slides out and back at about 6.1 s, is
                // pulled to -140 at 7.6 s (1.5 s later) and returns over 700 ms at 9.1 s (3 s
                // later). arrasteMao runs at 5 s without waiting for them, because StartTimer only
                // schedules work.
                Device.StartTimer(TimeSpan.FromSeconds(5), () =>
                {
                    if (Device.OS == TargetPlatform.iOS)
                    {
                        Device.StartTimer(TimeSpan.FromMilliseconds(100), () =>
                        {
                            arrasteMenu();
                            return false;
                        });
                    }
                    else if (Device.OS == TargetPlatform.Android)
                    {
                        Device.StartTimer(TimeSpan.FromMilliseconds(1100), () =>
                        {
                            arrasteMenu();

                            Device.StartTimer(TimeSpan.FromMilliseconds(1500), () =>
                            {
                                arrasteMenuAndroidRecolhe();
                                return false;
                            });
                            Device.StartTimer(TimeSpan.FromMilliseconds(3000), () =>
                            {
                                arrasteMenuAndroid();
                                return false;
                            });

                            return false;
                        });
                    }
                    arrasteMao();

                    return false;
                });
            }

            #region TAP
            // Tapping the check image flips the saved tutInicial flag between 0 and 1 and swaps
            // the icon. A value of 1 keeps the overlay from showing the next time the page is
            // built, but the overlay on screen stays until tutOk is pressed.
            var tap = new TapGestureRecognizer();
            tap.Tapped += (e, s) =>
            {
                if (Application.Current.Properties["tutInicial"].ToString() == "0")
                {
                    imgCheck.Source = "checado.png";
                    Application.Current.Properties["tutInicial"] = 1;
                    Application.Current.SavePropertiesAsync();
                }
                else
                {
                    imgCheck.Source = "checadoN.png";
                    Application.Current.Properties["tutInicial"] = 0;
                    Application.Current.SavePropertiesAsync();
                }
            };
            imgCheck.GestureRecognizers.Add(tap);

            tutOk.Clicked += delegate
            {
                LaytutIni.IsVisible = false;
            };
            #endregion

            // The spinner shown here is hidden again at the end of the constructor. alunos and
            // notificacoesCare return at their first await, so the spinner goes away before any
            // reply arrives. GetAsync instead hides layoutCarregando when each request finishes.
            ActivityIndicatorLayout.IsVisible = true;
            activ.IsRunning = true;

            string Escola = escola;
            // The token is captured once. The Com, Aul, Aul1 and Rel handlers keep using this
            // value even if Properties["Token"] changes later, while Fin and care read the
            // properties at tap time.
            string token = Application.Current.Properties["Token"].ToString();

            //Chama a lista de aluno do appModel
            alunos(token, Escola);
            // The last argument "0" does not reach GetAsync, because notificacoesCare always
            // passes "1". A failure of this call therefore never sends the user back to Login.
            notificacoesCare(token, escola, Application.Current.Properties["Codigo"].ToString(),"0");


            // This timer does no work. It returns Contains(this), so it stops on the first tick
            // after the page leaves the navigation stack.
            Device.StartTimer(TimeSpan.FromSeconds(5), () =>
            {
                return Navigation.NavigationStack.Contains(this);
            });
            // Every three seconds, while the stack is deeper than two pages, the badge is
            // refreshed from the stored "not" value and the header is rebuilt. Any exception, such
            // as a missing "not" key, is caught and the timer keeps running until the page leaves
            // the stack.
            Device.StartTimer(TimeSpan.FromSeconds(3), () =>
            {
                try
                {
                    if (Navigation.NavigationStack.Count > 2)
                    {

                        txtnot.Text = Application.Current.Properties["not"].ToString();
                        topoApp();
                    }
                }
                catch { }
                return Navigation.NavigationStack.Contains(this);
            });

            // Every second this timer checks whether Codigo changed, for example after a menu
            // selection, and reloads the access flags once per new code. It is guarded by the same
            // stack depth and try as the three-second timer.
            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                try
                {
                    if (Navigation.NavigationStack.Count > 2)
                    {
                        if (cod != Application.Current.Properties["Codigo"].ToString())
                        {
                            acesso(Application.Current.Properties["Token"].ToString(), Escola, Application.Current.Properties["Codigo"].ToString());
                            cod = Application.Current.Properties["Codigo"].ToString();
                        }
                    }
                }
                catch { }
                return Navigation.NavigationStack.Contains(this);
            });

            // This handler is attached to lyCom, Com and btCom, so a tap on any of them runs it.
            // It bounces Com, disables it and shows the spinner during navigation, then opens
            // Comunicados with the captured token when online. DisplayAlert is not awaited, so the
            // spinner is cleared while the alert is still open.
            var tapCom = new TapGestureRecognizer();
            tapCom.Tapped += async (sender, e) =>
            {
                await Com.ScaleTo(0.5, 100);
                await Com.ScaleTo(1, 100);
                Com.IsEnabled = false;
                ActivityIndicatorLayout.IsVisible = true;
                activ.IsRunning = true;
                try
                {
                    if (CrossConnectivity.Current.IsConnected)
                    {
                        await Navigation.PushAsync(new Comunicados(token));
                    }
                    else
                    {
                        DisplayAlert("Erro", "Verifique sua Conexão com a internet", "OK");
                    }
                }
                catch { }
                ActivityIndicatorLayout.IsVisible = false;
                activ.IsRunning = false;
                Com.IsEnabled = true;
            };

            lyCom.GestureRecognizers.Add(tapCom);
            Com.GestureRecognizers.Add(tapCom);
            btCom.GestureRecognizers.Add(tapCom);

            // Same pattern as tapCom, without disabling the tile. It opens Aulas with the captured
            // token.
            var tapAula = new TapGestureRecognizer();
            tapAula.Tapped += async (sender, e) =>
            {
                await Aul.ScaleTo(0.5, 100);
                await Aul.ScaleTo(1, 100);
                ActivityIndicatorLayout.IsVisible = true;
                activ.IsRunning = true;
                try
                {
                    if (CrossConnectivity.Current.IsConnected)
                    {

                        await Navigation.PushAsync(new Aulas(token));
                    }
                    else
                    {
                        DisplayAlert("Erro", "Verifique sua Conexão com a internet", "OK");
                    }
                }
                catch { }
                ActivityIndicatorLayout.IsVisible = false;
                activ.IsRunning = false;
            };

            lyAul.GestureRecognizers.Add(tapAula);
            Aul.GestureRecognizers.Add(tapAula);


            // Opens SalaVirtual. The AUL and SV access entries decide whether this tile or the Aul
            // tile is the visible one.
            var tapAula1 = new TapGestureRecognizer();
            tapAula1.Tapped += async (sender, e) =>
            {
                await Aul1.ScaleTo(0.5, 100);
                await Aul1.ScaleTo(1, 100);
                ActivityIndicatorLayout.IsVisible = true;
                activ.IsRunning = true;
                try
                {
                    if (CrossConnectivity.Current.IsConnected)
                    {

                        await Navigation.PushAsync(new SalaVirtual(token));
                    }
                    else
                    {
                        DisplayAlert("Erro", "Verifique sua Conexão com a internet", "OK");
                    }
                }
                catch { }
                ActivityIndicatorLayout.IsVisible = false;
                activ.IsRunning = false;
            };

            lyAul1.GestureRecognizers.Add(tapAula1);
            Aul1.GestureRecognizers.Add(tapAula1);


            // Opens EstouChegando, which takes no arguments.
            var tapEst = new TapGestureRecognizer();
            tapEst.Tapped += async (sender, e) =>
            {
                await Est.ScaleTo(0.5, 100);
                await Est.ScaleTo(1, 100);
                ActivityIndicatorLayout.IsVisible = true;
                activ.IsRunning = true;
                try
                {
                    if (CrossConnectivity.Current.IsConnected)
                    {
                        await Navigation.PushAsync(new EstouChegando());
                    }
                    else
                    {
                        DisplayAlert("Erro", "Verifique sua Conexão com a internet", "OK");
                    }
                }
                catch { }
                ActivityIndicatorLayout.IsVisible = false;
                activ.IsRunning = false;
            };

            lyEst.GestureRecognizers.Add(tapEst);
            Est.GestureRecognizers.Add(tapEst);

            // Reads Token, Escola and Codigo at tap time, so it follows the current menu
            // selection. financeiro manages its own spinner, and the try here only covers the part
            // of that async void call before its first await. GetFinanc catches its own failures.
            var tapFin = new TapGestureRecognizer();
            tapFin.Tapped += async (sender, e) =>
            {
                await Fin.ScaleTo(0.5, 100);
                await Fin.ScaleTo(1, 100);
                try
                {
                    if (CrossConnectivity.Current.IsConnected)
                    {
                        financeiro(Application.Current.Properties["Token"].ToString(), Application.Current.Properties["Escola"].ToString(), Application.Current.Properties["Codigo"].ToString());
                    }
                    else
                    {
                        DisplayAlert("Erro", "Verifique sua Conexão com a internet", "OK");
                    }
                }
                catch { }
            };

            lyFin.GestureRecognizers.Add(tapFin);
            Fin.GestureRecognizers.Add(tapFin);

            // Opens NotasParciais. Not is disabled while the push is in progress, and the spinner
            // is hidden afterwards without having been shown here.
            var tapNot = new TapGestureRecognizer();
            tapNot.Tapped += async (sender, e) =>
            {
                await Not.ScaleTo(0.5, 100);
                await Not.ScaleTo(1, 100);
                Not.IsEnabled = false;
                try
                {
                    if (CrossConnectivity.Current.IsConnected)
                    {
                        await Navigation.PushAsync(new NotasParciais());
                    }
                    else
                    {
                        DisplayAlert("Erro", "Verifique sua Conexão com a internet", "OK");
                    }
                }
                catch { }
                ActivityIndicatorLayout.IsVisible = false;
                activ.IsRunning = false;
                Not.IsEnabled = true;
            };

            lyNot.GestureRecognizers.Add(tapNot);
            Not.GestureRecognizers.Add(tapNot);

            // Opens QuestionarioDados with the captured token and escola plus six session
            // properties. An empty string goes in the fifth position.
            var tapRel = new TapGestureRecognizer();
            tapRel.Tapped += async (sender, e) =>
            {
                await Rel.ScaleTo(0.5, 100);
                await Rel.ScaleTo(1, 100);
                Rel.IsEnabled = false;
                try
                {
                    if (CrossConnectivity.Current.IsConnected)
                    {
                        await Navigation.PushAsync(new QuestionarioDados(token, Escola, Application.Current.Properties["Etapa"].ToString(), Application.Current.Properties["Curso"].ToString(), "", Application.Current.Properties["Turma"].ToString(), Application.Current.Properties["Codigo"].ToString(), Application.Current.Properties["NomeAluno"].ToString(), Application.Current.Properties["Foto"].ToString()));

                    }
                    else
                    {
                        DisplayAlert("Erro", "Verifique sua Conexão com a internet", "OK");
                    }
                }
                catch { }
                ActivityIndicatorLayout.IsVisible = false;
                activ.IsRunning = false;
                Rel.IsEnabled = true;
            };

            lyRel.GestureRecognizers.Add(tapRel);
            Rel.GestureRecognizers.Add(tapRel);

            // Opens Boletin, following the same disable and spinner pattern as tapCom.
            var tapBol = new TapGestureRecognizer();
            tapBol.Tapped += async (sender, e) =>
            {
                await Bol.ScaleTo(0.5, 100);
                await Bol.ScaleTo(1, 100);
                Bol.IsEnabled = false;
                ActivityIndicatorLayout.IsVisible = true;
                activ.IsRunning = true;
                try
                {
                    if (CrossConnectivity.Current.IsConnected)
                    {
                        await Navigation.PushAsync(new Boletin());
                    }
                    else
                    {
                        DisplayAlert("Erro", "Verifique sua Conexão com a internet", "OK");
                    }
                }
                catch { }
                ActivityIndicatorLayout.IsVisible = false;
                activ.IsRunning = false;
                Bol.IsEnabled = true;
            };

            lyBol.GestureRecognizers.Add(tapBol);
            Bol.GestureRecognizers.Add(tapBol);


            // Opens ConectList with eight session properties read at tap time. The "aluno" branch
            // and the menu-selection handler set all of them except Escola, which only the "aluno"
            // branch writes. This handler has no connectivity check and no try.
            var tapCare = new TapGestureRecognizer();
            tapCare.Tapped += async (sender, e) =>
            {
                await care.ScaleTo(0.5, 100);
                await care.ScaleTo(1, 100);

                await Navigation.PushAsync(new ConectList(Application.Current.Properties["Escola"].ToString(), Application.Current.Properties["NomeAluno"].ToString(), Application.Current.Properties["Codigo"].ToString(), Application.Current.Properties["Foto"].ToString(), Application.Current.Properties["NomeCurso"].ToString(), Application.Current.Properties["Token"].ToString(), Application.Current.Properties["Etapa"].ToString(), Application.Current.Properties["Turma"].ToString()));
            };

            layCare.GestureRecognizers.Add(tapCare);
            care.GestureRecognizers.Add(tapCare);


            // Plays only the press animation; no navigation is tied to these four views here.
            var tapMsg = new TapGestureRecognizer();
            tapMsg.Tapped += async (sender, e) =>
            {
                await msg.ScaleTo(0.5, 200);
                await msg.ScaleTo(1, 100);
            };
            layMsg.GestureRecognizers.Add(tapMsg);
            msg.GestureRecognizers.Add(tapMsg);
            msgLay.GestureRecognizers.Add(tapMsg);
            msgLayout.GestureRecognizers.Add(tapMsg);

            ActivityIndicatorLayout.IsVisible = false;
            activ.IsRunning = false;
        }

        /// <summary>
        /// A duration of 0 moves the stripe to x = -250 at once instead of animating it.
        /// </summary>
        public async void arrasteTarja()
        {
            await tarja.TranslateTo(-250, 0, 0);
        }
        /// <summary>
        /// TranslateTo offsets are relative to the view's layout position, so (0,0) puts the hand
        /// back at its start before each run. On iOS it slides 140 to the right. Android then moves
        /// it diagonally to (35,-170) over 2 s and pulses it, which fits the different menu timing
        /// set up in the constructor. Callers do not wait for this method.
        /// </summary>
        public async void arrasteMao()
        { 
            if (Device.OS == TargetPlatform.iOS)
            {
                await imgMao.TranslateTo(0, 0, 1000);
                await imgMao.TranslateTo(140, 0, 500);
            }

            if (Device.OS == TargetPlatform.Android)
            {
                await imgMao.TranslateTo(0, 0, 1000);
                await imgMao.TranslateTo(140, 0, 500);

                await imgMao.TranslateTo(35, -170, 2000);
                await imgMao.ScaleTo(0.5, 200);
                await imgMao.ScaleTo(1, 100);
            }
        }
        /// <summary>
        /// Slides the menu image 140 to the left and back. iOS takes 1 s out and 0.5 s back, and
        /// Android takes 200 ms each way.
        /// </summary>
        public async void arrasteMenu()
        {
            if (Device.OS == TargetPlatform.iOS)
            {
                await imgMenu.TranslateTo(-140, 0, 1000);
                await imgMenu.TranslateTo(0, 0, 500);
            }
            if (Device.OS == TargetPlatform.Android)
            {
                await imgMenu.TranslateTo(-140, 0, 200);

                await imgMenu.TranslateTo(0, 0, 200);
            }
        }
        /// <summary>
        /// Returns the menu image to its origin over 700 ms. It is the last step of the Android
        /// schedule.
        /// </summary>
        public async void arrasteMenuAndroid()
        {
            await imgMenu.TranslateTo(0, 0, 700);
        }
        /// <summary>
        /// Pulls the menu image to -140 over 200 ms. It runs 1.5 s before arrasteMenuAndroid in the
        /// Android schedule.
        /// </summary>
        public async void arrasteMenuAndroidRecolhe()
        {
            await imgMenu.TranslateTo(-140, 0, 200);
        }

        /// <summary>
        /// Shows the spinner while GetFinanc fetches the entries and pushes the Financeiro page,
        /// then hides it. The token, school and student code go straight into the query string.
        /// </summary>
        public async void financeiro(string token, string escola, string codigo)
        {
            ActivityIndicatorLayout.IsVisible = true;
            activ.IsRunning = true;
            await GetFinanc("https://api.escola.example/BrilaRexAPI/Aluno/Financeiro/json?token=" + token + "&escola=" + escola + "&codigo=" + codigo + "" ?? "");
            ActivityIndicatorLayout.IsVisible = false;
            activ.IsRunning = false;
        }
        /// <summary>
        /// Fetches the student's financial entries and opens Financeiro with only those whose
        /// situacao is "AB". For example, a reply with three items marked "AB", "XY" and "AB"
        /// yields two rows. A failed request, a non-success status, JSON that is not an array or a
        /// failed push all end in the generic alert.
        /// </summary>
        public async Task<List<string>> GetFinanc(string endereco)
        {
            var collection = new List<string>();
            try
            {
                // With no format arguments, String.Format returns the text unchanged, but a brace
                // in the token or code would raise FormatException, which here ends in the catch.
                endereco = String.Format(endereco);

                using HttpClient httpClient = new HttpClient();

                httpClient.DefaultRequestHeaders.Add("User-Agent", "Other");
                HttpResponseMessage response = await httpClient.GetAsync(endereco);
                response.EnsureSuccessStatusCode();

                string json = await response.Content.ReadAsStringAsync();
                JArray resultadoJson = JArray.Parse(json);
                // Cleared before filling, so each tap starts from an empty list.
                ListFinanceiroIni.Clear();
                foreach (var data in resultadoJson)
                {
                    if(data.Value<string>("situacao") == "AB")
                    {
                        var tipo = data.Value<string>("tipo");
                        var vencimento = (data.Value<string>("vencimento"));
                        var valor = data.Value<string>("valor");
                        var valorPago = data.Value<string>("valorPago");
                        var linhaDigitavel = data.Value<string>("linhaDigitavel");
                        var situacao = data.Value<string>("situacao");
                        ListFinanceiroIni.Add(new Financeiro.FinanceiroList(tipo, vencimento, valor, valorPago, linhaDigitavel, situacao));
                    }
                }

                await Navigation.PushAsync(new Financeiro(ListFinanceiroIni));
            }
            catch
            {
                DisplayAlert("Erro", "Opps aconteceu um erro inesperado, tente novamente !", "OK");
            }
            return collection;
        }

        /// <summary>
        /// Reloads the access flags that show or hide the tiles, with the spinner up meanwhile. The
        /// URL takes the code from Properties["Codigo"] rather than from the codigo argument, and
        /// every caller here passes that same value.
        /// </summary>
        public async void acesso(string token, string escola, string codigo)
        {
            ActivityIndicatorLayout.IsVisible = true;
            activ.IsRunning = true;
            await GetAsync("acesso", escola, "0", "https://api.escola.example/BrilaRexAPI/Aluno/Acessos?token=" + token + "&codigo=" + Application.Current.Properties["Codigo"].ToString() + "" ?? "");
            ActivityIndicatorLayout.IsVisible = false;
            activ.IsRunning = false;
        }
        /// <summary>
        /// Loads the student list. The id "0," is not "1", so a failed request sends the user back
        /// to Login after the "aluno" alert.
        /// </summary>
        public async void alunos(string token, string escola)
        {
            await GetAsync("aluno", escola, "0,", "https://api.escola.example/BrilaRexAPI/Aluno/Lista/json?token=" + token + "&escola=" + escola + "" ?? "");
        }
        /// <summary>
        /// Fetches the notice count shown in txtnot. It passes an empty school and id "0", so a
        /// failure redirects to Login.
        /// </summary>
        public async void notificacoes(string token, string escola, string codigo)
        {
            await GetAsync("notificacoes", "", "0", "https://api.escola.example/BrilaRexAPI/Aluno/AvisoComunicados?token="+ token + "&Escola=" + escola + "&Codigo=" + codigo + "" ?? "");
        }
        /// <summary>
        /// Fetches the message notifications that drive btCare. The id argument is not forwarded;
        /// GetAsync always gets "1" here, so failures stay silent.
        /// </summary>
        public async void notificacoesCare(string token, string escola, string codigo, string id)
        {
            await GetAsync("notificacoesCare", "", "1", "https://api.escola.example/BrilaRexAPI/Mensagens/listarNotificacoes/json?token=" + token + "&escola=" + escola + "&codigo=" + codigo + "" ?? "");
        }

        /// <summary>
        /// Does one GET and dispatches the reply by tipo: "acesso" toggles tiles, "aluno" builds
        /// the session and side menu, "notificacoes" sets the notice badge and "notificacoesCare"
        /// sums message counts. Every reply is parsed as a JSON array whose first element may carry
        /// tokenValido. An empty array throws on resultadoJson[0] and counts as a failure. Any
        /// failure may then send the user back to Login, depending on tipo and id. Whatever the
        /// outcome, the method ends by swapping the loading layout for the main one.
        /// </summary>
        public async Task<List<string>> GetAsync(string tipo, string escola, string id, string endereco)
        {
            var collection = new List<string>();
            int voltouLogin = 0;

            // FormatException from a brace in the address would escape from here, because this
            // line runs before the try.
            endereco = String.Format(endereco);

            if (CrossConnectivity.Current.IsConnected)
            {
                conexao = 0;
            }
            // The nested connectivity check means the first offline call only bumps conexao. Calls
            // made while conexao is above 0 go straight to the layout swap at the end.
            if (conexao == 0)
            {
                if (CrossConnectivity.Current.IsConnected)
                {
                    int falha = 0;
                    try
                    {
                        string req = "";

                        using HttpClient httpClient = new HttpClient();

                        httpClient.DefaultRequestHeaders.Add("User-Agent", "Other");
                        HttpResponseMessage response = await httpClient.GetAsync(endereco);
                        response.EnsureSuccessStatusCode();

                        string json = await response.Content.ReadAsStringAsync();
                        req = "" + json + "";
                        // These two endpoints reply with a single object, so it is wrapped in
                        // brackets to let JArray.Parse and the shared token check treat every tipo
                        // the same way.
                        if(tipo == "notificacoes" || tipo == "notificacoesCare")
                        {
                            req = "[" + req + "]";
                        }
                        JArray resultadoJson = JArray.Parse(req);
                        // Only the text "False" counts as an invalid token. A missing tokenValido
                        // reads as null, and the reply is then processed normally.
                        if (resultadoJson[0].Value<string>("tokenValido") == "False")
                        {
                            if (contToken == 0)
                            {
                                contToken++;
                                // With a null accept button the only button is "OK", which is the
                                // cancel button, so closing the alert returns false and always
                                // leads to the logout. The whole property store is cleared, and
                                // Login is inserted before the current root and made the root by
                                // popping to it.
                                if (await DisplayAlert("O Token é inválido", "Reiniciar Sessão", null, "OK") == false)
                                {
                                    Application.Current.Properties.Clear();
                                    Navigation.InsertPageBefore(new Login("0"),Navigation.NavigationStack.First());
                                    Navigation.PopToRootAsync(true);
                                    voltouLogin = 1;

                                }
                            }
                        }
                        else
                        {
                            // Each entry pairs an acesso code with a permissao bool and shows or
                            // hides a tile and its label. Codes not listed here are ignored. The
                            // AUL and SV entries both control Aul and Aul1, so their order
                            // matters: AUL true followed by SV true leaves Aul1 visible, while the
                            // reverse order leaves Aul visible. SV false changes nothing.
                            if (tipo == "acesso")
                            {
                                resultadoJson = JArray.Parse(req);
                                foreach (var da in resultadoJson)
                                {
                                    var codigoAcesso = da.Value<string>("acesso");
                                    var permissao = da.Value<bool>("permissao");
                                    if (codigoAcesso == "COM")
                                    {
                                        if (permissao == false)
                                        {
                                            ComLayout.IsVisible = false;
                                            lyCom.IsVisible = false;
                                        }
                                        else
                                        {
                                            ComLayout.IsVisible = true;
                                            lyCom.IsVisible = true;
                                        }
                                    }
                                    else if (codigoAcesso == "ESC")
                                    {
                                        if (permissao == false)
                                        {
                                            Est.IsVisible = false;
                                            lyEst.IsVisible = false;
                                        }
                                        else
                                        {
                                            Est.IsVisible = true;
                                            lyEst.IsVisible = true;
                                        }
                                    }
                                    else if (codigoAcesso == "BOL")
                                    {
                                        if (permissao == false)
                                        {
                                            Bol.IsVisible = false;
                                            lyBol.IsVisible = false;
                                        }
                                        else
                                        {
                                            Bol.IsVisible = true;
                                            lyBol.IsVisible = true;
                                        }
                                    }
                                    else if (codigoAcesso == "REL")
                                    {
                                        if (permissao == false)
                                        {
                                            Rel.IsVisible = false;
                                            lyRel.IsVisible = false;
                                        }
                                        else
                                        {
                                            Rel.IsVisible = true;
                                            lyRel.IsVisible = true;
                                        }
                                    }
                                    else if (codigoAcesso == "AUL")
                                    {
                                        if(permissao == true)
                                        {
                                            Aul1.IsVisible = false;
                                            lyAul1.IsVisible = false;
                                            Aul.IsVisible = true;
                                            lyAul.IsVisible = true;
                                        }
                                        else
                                        {
                                            Aul1.IsVisible = false;
                                            lyAul1.IsVisible = false;
                                            Aul.IsVisible = false;
                                            lyAul.IsVisible = false;
                                        }
                                    }
                                    else if (codigoAcesso == "SV")
                                    {
                                        if (permissao == true)
                                        {
                                            Aul1.IsVisible = true;
                                            lyAul1.IsVisible = true;
                                            Aul.IsVisible = false;
                                            lyAul.IsVisible = false;
                                        }
                                    }
                                    else if (codigoAcesso == "NOP")
                                    {
                                        if (permissao == false)
                                        {
                                            Not.IsVisible = false;
                                            lyNot.IsVisible = false;
                                        }
                                        else
                                        {
                                            Not.IsVisible = true;
                                            lyNot.IsVisible = true;
                                        }
                                    }
                                    else if (codigoAcesso == "FIN")
                                    {
                                        if (permissao == false)
                                        {
                                            Fin.IsVisible = false;
                                            lyFin.IsVisible = false;
                                        }
                                        else
                                        {
                                            Fin.IsVisible = true;
                                            lyFin.IsVisible = true;
                                        }
                                    }
                                    else if(codigoAcesso == "CARE")
                                    {
                                        // Hiding the care block widens the footer padding from 5
                                        // to 30 on every side.
                                        if(permissao == false)
                                        {
                                            layCare.IsVisible = false;
                                            Rodape.Padding = new Thickness(30, 30, 30, 30);
                                        }
                                        else
                                        {
                                            layCare.IsVisible = true;
                                            Rodape.Padding = new Thickness(5,5,5,5);
                                        }
                                    }
                                    
                                }
                            }

                            // Rebuilds the student list and, for the first row whose codigo equals
                            // the stored Codigo, loads that student into the session. cont stops a
                            // duplicate code later in the reply from loading a second time. alunos
                            // is only called from the constructor here, so the side menu below is
                            // built once per page.
                            if (tipo == "aluno")
                            {
                                resultadoJson = JArray.Parse(req);
                                int cont = 0;
                                AlunosListInicial.Clear();
                                foreach (var data in resultadoJson)
                                {


                                    //Aqui cria as variaveis da appModel
                                    if ((Application.Current.Properties["Codigo"].ToString() == data.Value<string>("codigo")) && cont == 0)
                                    {
                                        Application.Current.Properties["NomeAluno"] = data.Value<string>("nome");
                                        Application.Current.Properties["Codigo"] = data.Value<string>("codigo");
                                        Application.Current.Properties["Curso"] = data.Value<string>("curso");
                                        Application.Current.Properties["Escola"] = data.Value<string>("escola");
                                        Application.Current.Properties["Etapa"] = data.Value<string>("etapa");
                                        Application.Current.Properties["NomeCurso"] = data.Value<string>("nomeCurso");
                                        Application.Current.Properties["NomeTurma"] = data.Value<string>("nomeTurma");
                                        Application.Current.Properties["Turma"] = data.Value<string>("turma");
                                        // Foto is stored as a full address built from the row's
                                        // encryptURL. topoApp and the menu rows load the picture
                                        // from it.
                                        Application.Current.Properties["Foto"] = "http://api.escola.example/BrilaRexAPI/AlunoFoto/appFoto?encryptURL=" + data.Value<string>("encryptURL");

                                        var foto = Application.Current.Properties["Foto"].ToString();
                                        var codigo = Application.Current.Properties["Codigo"].ToString();
                                        var tokenT = Application.Current.Properties["Token"].ToString();
                                        var id1 = codigo;

                                        // On Android the student data is passed to the platform
                                        // dados service when GravarDados is "0". When the key is
                                        // missing it is first set to "0", so the first login
                                        // always calls dados.
                                        if (Device.OS == TargetPlatform.Android)
                                        {
                                            if (Application.Current.Properties.ContainsKey("GravarDados"))
                                            {
                                                if (Application.Current.Properties["GravarDados"].ToString() == "0")
                                                {
                                                    DependencyService.Get<IClipBoard>().dados(data.Value<string>("escola"), data.Value<string>("nome"), data.Value<string>("codigo"), "http://api.escola.example/BrilaRexAPI/AlunoFoto/appFoto?encryptURL=" + data.Value<string>("encryptURL") + "", data.Value<string>("nomeCurso"), tokenT, data.Value<string>("etapa"), data.Value<string>("turma"));
                                                }
                                            }
                                            else
                                            {
                                                Application.Current.Properties["GravarDados"] = "0";
                                                DependencyService.Get<IClipBoard>().dados(data.Value<string>("escola"), data.Value<string>("nome"), data.Value<string>("codigo"), "http://api.escola.example/BrilaRexAPI/AlunoFoto/appFoto?encryptURL=" + data.Value<string>("encryptURL") + "", data.Value<string>("nomeCurso"), tokenT, data.Value<string>("etapa"), data.Value<string>("turma"));
                                            }
                                        }
                                        // These calls are not awaited, so the two notification
                                        // requests and the acesso request run side by side.
                                        // topoApp draws the header from the properties set just
                                        // above.
                                        notificacoes(tokenT, escola, id1);//traz notificacoes logo ao entrar no app
                                        notificacoesCare(tokenT, escola, data.Value<string>("codigo"), "1");
                                        topoApp();
                                        acesso(Application.Current.Properties["Token"].ToString(), Application.Current.Properties["Escola"].ToString(), Application.Current.Properties["Codigo"].ToString());
                                        cont = cont + 1;
                                    }

                                    var Name = data.Value<string>("nome");
                                    var Codigo = data.Value<string>("codigo");
                                    var Image = "http://api.escola.example/BrilaRexAPI/AlunoFoto/appFoto?encryptURL=" + data.Value<string>("encryptURL") + "";
                                    var Etapa = data.Value<string>("etapa");
                                    var Curso = data.Value<string>("curso");
                                    var Turma = data.Value<string>("turma");
                                    var NomeCurso = data.Value<string>("nomeCurso");
                                    var NomeTurma = data.Value<string>("nomeTurma");
                                    AlunosListInicial.Add(new NomeAlunoInicial(Name, Codigo, Image, Etapa, Curso, Turma, NomeCurso, NomeTurma));
                                }
                                // ImageCell derives from TextCell, so the TextCell properties
                                // apply to it. The cells bind to the Name, Codigo and Image
                                // properties of NomeAlunoInicial.
                                var dataTemplate = new DataTemplate(typeof(ImageCell));
                                dataTemplate.SetBinding(TextCell.TextProperty, "Name");
                                dataTemplate.SetValue(TextCell.TextColorProperty, Color.White);
                                dataTemplate.SetValue(TextCell.DetailColorProperty, Color.White);
                                dataTemplate.SetBinding(TextCell.DetailProperty, "Codigo");
                                dataTemplate.SetBinding(ImageCell.ImageSourceProperty, "Image");

                                var menuListView = new ListView
                                {
                                    ItemsSource = AlunosListInicial,
                                    ItemTemplate = dataTemplate,
                                    BackgroundColor = Color.FromHex("#2A4A73")
                                };

                                var sair = new Image{ Source = "sair.png", HorizontalOptions = LayoutOptions.CenterAndExpand, HeightRequest = 15 };
                                if (Device.OS == TargetPlatform.WinPhone)
                                {
                                    sair.HeightRequest = 25;
                                }
                                var sairLay = new StackLayout
                                {
                                    Padding = new Thickness(10, 15, 10, 15),
                                    Spacing = 50,
                                    VerticalOptions = LayoutOptions.EndAndExpand,
                                    BackgroundColor = Color.FromHex("#2A4A73"),
                                    Orientation = StackOrientation.Horizontal,
                                    Children = { sair }
                                };


                                Menu.Children.Add(menuListView);
                                Menu.Children.Add(sairLay);

                                // Logout blanks the token but keeps its key, so a later topoApp
                                // still takes its ContainsKey("Token") branch. It stops location
                                // listening, closes the menu and makes Login the root. The
                                // geolocator and save calls are not awaited.
                                var tapSair = new TapGestureRecognizer();
                                tapSair.Tapped += (e, s) =>
                                {
                                    Application.Current.Properties["Token"] = "";
                                    Application.Current.SavePropertiesAsync();

                                    Plugin.Geolocator.CrossGeolocator.Current.StopListeningAsync();

                                    OnAppearing();
                                    IsPresented = false;
                                    try
                                    {
                                        Navigation.InsertPageBefore(new Login("0"), Navigation.NavigationStack.First());
                                        Navigation.PopToRootAsync(true);
                                    }
                                    catch { }
                                };
                                sair.GestureRecognizers.Add(tapSair);
                                sairLay.GestureRecognizers.Add(tapSair);

                                //Se o usuario clicar em algum aluno na lateral, ele vai trocar os dados
                                menuListView.ItemSelected += async (sender, e) =>
                                {
                                    if (e.SelectedItem != null)
                                    {
                                        var NomeAlunoIni = e.SelectedItem as NomeAlunoInicial;
                                        // The session switches to the chosen student. Escola is
                                        // not changed, and escola here is the GetAsync argument
                                        // captured when the list was built.
                                        Application.Current.Properties["NomeAluno"] = NomeAlunoIni.Name;
                                        Application.Current.Properties["Codigo"] = NomeAlunoIni.Codigo;
                                        Application.Current.Properties["Curso"] = NomeAlunoIni.Curso;
                                        Application.Current.Properties["Etapa"] = NomeAlunoIni.Etapa;
                                        Application.Current.Properties["Turma"] = NomeAlunoIni.Turma;
                                        Application.Current.Properties["Foto"] = NomeAlunoIni.Image; //aqui pro outro aluno
                                        Application.Current.Properties["NomeCurso"] = NomeAlunoIni.NomeCurso;
                                        Application.Current.Properties["NomeTurma"] = NomeAlunoIni.NomeTurma;

                                        var id1 = Application.Current.Properties["Codigo"].ToString();
                                        var tokenT = Application.Current.Properties["Token"].ToString();
                                        // Updating cod first keeps the one-second timer from
                                        // running acesso again for the same code.
                                        cod = id1;
                                        notificacoes(tokenT, escola, id1);//traz notificacoes logo ao entrar no app
                                        notificacoesCare(tokenT, escola, NomeAlunoIni.Codigo, "0");

                                        acesso(Application.Current.Properties["Token"].ToString(), escola, Application.Current.Properties["Codigo"].ToString());
                                        if (Device.OS == TargetPlatform.Android)
                                        {
                                            DependencyService.Get<IClipBoard>().dados(escola, NomeAlunoIni.Name, NomeAlunoIni.Codigo, NomeAlunoIni.Image, NomeAlunoIni.NomeCurso, tokenT, NomeAlunoIni.Etapa, NomeAlunoIni.Turma);
                                        }
                                        topoApp();
                                        base.OnAppearing();
                                        IsPresented = false;
                                        ((ListView)sender).SelectedItem = null;
                                        // On WinPhone the top page is removed when the stack is
                                        // deeper than two pages, and a failure there is ignored.
                                        if (Device.OS == TargetPlatform.WinPhone)
                                        {
                                            if (Navigation.NavigationStack.Count() > 2)
                                            {
                                                try
                                                {

                                                    Navigation.RemovePage(Navigation.NavigationStack.Last());
                                                }
                                                catch { }
                                            }
                                        }
                                    }
                                };
                            }


                            // After wrapping there is a single element, so the loop sets "not"
                            // from its qtde once. The three-second timer re-reads that value
                            // later.
                            if (tipo == "notificacoes")
                            {
                                foreach (var data in resultadoJson)
                                {
                                    Application.Current.Properties["not"] = data.Value<string>("qtde");
                                    txtnot.Text = Application.Current.Properties["not"].ToString();
                                }
                            }

                            // Adds up qtde across the "lista" array of each element. For example,
                            // lista [{qtde:2},{qtde:3}] gives 5 and shows btCare, while a total of
                            // 0 hides it. A reply without "lista" throws on the loop and is
                            // treated as a failure, which stays silent for this tipo.
                            if (tipo == "notificacoesCare")
                            {
                                var nt = 0;
                                foreach (var data in resultadoJson)
                                {
                                    foreach (var da in data["lista"])
                                    {
                                        var qtde = da.Value<int>("qtde");
                                        nt += qtde;
                                    }
                                }
                                txtnotCare.Text = nt.ToString();
                                if(nt == 0)
                                {
                                    btCare.IsVisible = false;
                                }
                                else
                                {
                                    btCare.IsVisible = true;
                                }
                            }

                            
                        }
                        req = null;
                        resultadoJson = null;
                    }
                    catch
                    {
                        falha = 1;
                    }

                    // The "aluno" tipo shows its own alert, and closing it clears the session and
                    // returns to Login. Otherwise any id other than "1" also returns to Login, but
                    // without clearing the properties. For example, a failed acesso call, with id
                    // "0", redirects, while a failed notificacoesCare call, with id "1", does not.
                    if (falha == 1)
                    {
                        if (tipo == "aluno")
                        {
                            if (await DisplayAlert("Nenhuma informação encontrada", "Tente novamente ou entre em contato com a Instituição de ensino", null, "OK") == false)
                            {
                                Application.Current.Properties.Clear();
                                Navigation.InsertPageBefore(new Login("0"), Navigation.NavigationStack.First());
                                Navigation.PopToRootAsync(true);
                                voltouLogin = 1;
                            }
                        }
                        if (voltouLogin == 0 && id != "1")
                        {
                            Navigation.InsertPageBefore(new Login("0"), Navigation.NavigationStack.ElementAt(0));
                            Navigation.PopToRootAsync();
                        }
                    }
                }
                else
                {
                    conexao = conexao + 1;
                }
            }
            // Runs on every path, including the offline skip, so the main layout always replaces
            // the loading one.
            layoutCarregando.IsVisible = false;
            this.LayoutPrincipal.IsVisible = true;
            return collection;
        }

        /// <summary>
        /// Rebuilds the header strip from the session properties. A placeholder picture is always
        /// present and opens the side menu when tapped. When a Token key exists, the stored photo
        /// and a column with name, course, class and code are added. If reading any property
        /// throws, only the picture is added back.
        /// </summary>
        public void topoApp()
        {

            var fullImage = new Image
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                HeightRequest = 90,
                Source = "ftFundo"
            };
            var imageStack = new StackLayout
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.Start,
                Children = { fullImage }
            };

            try
            {

                // The strip is cleared on each call, because the timers and the menu selection
                // call this repeatedly.
                topo.Children.Clear();

                var tap1 = new TapGestureRecognizer();
                tap1.Tapped += (e, s) =>
                {
                    IsPresented = true;
                };

                fullImage.GestureRecognizers.Add(tap1);

                if (Application.Current.Properties.ContainsKey("Token"))
                {

                    var label = new Label
                    {
                        Text = Application.Current.Properties["NomeAluno"].ToString(),
                        TextColor = Color.Gray,
                        FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                        HorizontalOptions = LayoutOptions.StartAndExpand,
                        FontAttributes = FontAttributes.Bold

                    };

                    var Codigo = new Label
                    {
                        Text = Application.Current.Properties["Codigo"].ToString(),
                        TextColor = Color.Gray,
                        FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                        HorizontalOptions = LayoutOptions.StartAndExpand,
                    };
                    var nomeCurso = new Label
                    {
                        Text = Application.Current.Properties["NomeCurso"].ToString(),
                        TextColor = Color.Gray,
                        FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                        HorizontalOptions = LayoutOptions.StartAndExpand,
                    };

                    lblNotMsg.Text = "9";
                    if (Convert.ToInt32(lblNotMsg.Text) > 10)
                    {
                        msgLayout.Spacing = -17;
                        msgLayout.Padding = new Thickness(0, 0, 14, 25);
                    }

                    // A Micro font puts class and code below the Small-font name and course.
                    var nomeTurma = new Label
                    {
                        Text = Application.Current.Properties["NomeTurma"].ToString(),
                        TextColor = Color.Gray,
                        FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                        HorizontalOptions = LayoutOptions.StartAndExpand,
                    };

                    var textDados = new StackLayout
                    {
                        Spacing = 0,
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        HorizontalOptions = LayoutOptions.StartAndExpand,
                        Children = { label, nomeCurso, nomeTurma, Codigo }
                    };

                    // The stored Foto address replaces the placeholder. A string assigned to
                    // Source that is an absolute non-file URI is loaded from the network.
                    fullImage.Source = Application.Current.Properties["Foto"].ToString();

                    topo.Children.Add(imageStack);
                    topo.Children.Add(textDados);
                }
                else
                {
                    topo.Children.Add(imageStack);
                }
            }
            catch
            {
                // The catch restores only the picture, so the header never ends up empty after a
                // failed read.
                topo.Children.Add(imageStack);
            }
        }
    }
}
