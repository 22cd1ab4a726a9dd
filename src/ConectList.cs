/*
 * Fetches a student's notifications as JSON from a web service and shows each one as a tappable
 * row on this page. The constructor fills the header and saves class and course to the application
 * properties. It strips accents from class and course, then starts montarLista. montarLista
 * downloads the list, records each item in ListNotificacoes, adds one frame per item to LayList
 * and wires a tap handler by item type. A "False" result offers to restart the session through a
 * Login page. The activity indicator shown in the constructor is hidden when montarLista ends,
 * whether it succeeded or failed.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;

using System.Runtime.Serialization.Json;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Plugin.Connectivity;

namespace App1
{
    public partial class ConectList : ContentPage
    {
        /// <summary>
        /// Set to 1 only when the token is rejected and the user chooses to restart the session;
        /// nothing shown here reads it.
        /// </summary>
        int page;

        /// <summary>
        /// One entry per item received, in the order the service returned them; entries are only
        /// appended, so another call to montarLista would add to the earlier ones.
        /// </summary>
        List < notificacoesList > ListNotificacoes = new List<notificacoesList>();

        /// <summary>
        /// Last "retorno" value read from the response; it stays an empty string when nothing is
        /// parsed, and the token-rejected branch is then skipped.
        /// </summary>
        string retorno = "";

        
        /// <summary>
        /// turma and curso are saved to the "tur" and "cur" properties with their accents, while
        /// the request and links get the accent-free forms. Any exception during setup is
        /// swallowed, leaving the page partly filled.
        /// </summary>
        public ConectList(string escola, string nome, string codigo, string foto, string curso, string token, string etapa, string turma)
        {
            try
            {

               
                InitializeComponent();

                // The indicator is turned on before loading starts and turned off at the end of
                // montarLista.
                ActivityIndicatorLayout.IsVisible = true;
                activ.IsVisible = true;
                activ.IsRunning = true;

                // On every platform other than iOS the navigation bar is hidden for this page.
                if (Device.OS != TargetPlatform.iOS)
                {
                    NavigationPage.SetHasNavigationBar(this, false);
                }
                txtNome.Text = nome;
                txtCurso.Text = curso;

                imgFoto.Source = foto;
                int PageNav = 0;

                Application.Current.Properties["tur"] = turma;
                Application.Current.Properties["cur"] = curso;
                string turmaSemAcento = removerAcentos.remover(turma);
                string cursoSemAcento = removerAcentos.remover(curso);
             

                // The returned task is not awaited, so the constructor returns while the download
                // runs and rows appear as the list is built.
                montarLista(codigo, token, escola, nome, foto, cursoSemAcento, etapa, turmaSemAcento);
                // The callback returns false, so the timer fires only once, after one second, and
                // copies the navigation stack depth into the local PageNav.
                Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                {
                    try
                    {
                        PageNav = Navigation.NavigationStack.Count;

                    }
                    catch { }
                    return false;
                });
            }
            catch { }
        }

        /// <summary>
        /// Requests the notification list and builds one row per item. The returned list saida is
        /// never filled, so it is always empty. A failed request, a non-success status or a parse
        /// error ends in the generic error alert. The indicator is hidden afterwards in every case.
        /// </summary>
        public async Task<List<String>> montarLista(string codigo, string token, string escola, string nomeAluno, string foto, string curso, string etapa, string turma)
        {
            List<String> saida = new List<String>();

            try{

            // Token, school and code are joined into the query string exactly as given, with no
            // URL encoding.
            String url = string.Format("https://api.schoolportal.example/PortalAPI/Mensagens/listarNotificacoes/json?token="+ token + "&escola="+escola+"&codigo="+codigo+"");
            using HttpClient client = new HttpClient();

            client.DefaultRequestHeaders.Add("User-Agent", "Other");
            HttpResponseMessage response = await client.GetAsync(url);
            // A non-success status throws here and is handled by the outer catch, which shows the
            // error alert.
            response.EnsureSuccessStatusCode();

            string result = await response.Content.ReadAsStringAsync();

            // The body is wrapped in brackets so that a single JSON object parses as a one-element
            // array; for example {"resultado":{...},"lista":[...]} becomes [{...}] and the loop
            // runs once.
            foreach (var resposta in JArray.Parse("[" + result + "]"))
            {
                var resultado = resposta["resultado"];
                retorno = resultado.Value<string>("retorno");
                // Only the exact string "False" skips the list; any other value, including null
                // when "retorno" is missing, goes on to read "lista".
                if (retorno != "False")
                {

                    foreach (var item in resposta["lista"])
                    {
                        var tipo = item.Value<string>("tipo");
                        var urlImagem = item.Value<string>("urlImagem");
                        var descricao = item.Value<string>("descricao");
                        var qtde = item.Value<string>("qtde");

                        // The same four strings are used both for the stored entry and for the row
                        // built below.
                        ListNotificacoes.Add(new notificacoesList(tipo, urlImagem, descricao, qtde));

                        var imagem = new Image
                        {
                            Source = urlImagem,
                            WidthRequest = 30
                        };
                        var lblDescricao = new Label
                        {
                            VerticalOptions = LayoutOptions.Center,
                            Text = descricao,
                            FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                            TextColor = Color.Black
                        };

                        var LayDesc = new StackLayout
                        {
                            Spacing = 1,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.Center,
                            Orientation = StackOrientation.Vertical,
                            Children = {
                            lblDescricao
                            }
                        };
                        var NotIcon = new Image
                        {
                            Source = "not2.png"
                        };
                        var numNot = new Label()
                        {
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            HorizontalOptions = LayoutOptions.CenterAndExpand,
                            Text = qtde,
                            FontAttributes = FontAttributes.Bold,
                            TextColor = Color.White
                        };
                        var ContNot = new StackLayout
                        {
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            HorizontalOptions = LayoutOptions.CenterAndExpand,
                            Children = { NotIcon }
                        };

                        var ContNumNot = new StackLayout()
                        {
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            HorizontalOptions = LayoutOptions.CenterAndExpand,
                            Children = { numNot }
                        };

                        // Both stacks are placed at proportional rectangle 0,0,1,1 with all flags,
                        // so each fills the whole layout. The count label, added second, is drawn
                        // on top of the not2.png icon.
                        var LaySobNot = new AbsoluteLayout
                        {
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            HorizontalOptions = LayoutOptions.CenterAndExpand,
                            Children =
                        {
                            { ContNot, new Rectangle(0,0, 1, 1),  AbsoluteLayoutFlags.All},
                            { ContNumNot, new Rectangle(0,0, 1, 1), AbsoluteLayoutFlags.All}
                        }

                        };

                        var NotStack = new StackLayout
                        {
                            HorizontalOptions = LayoutOptions.EndAndExpand,
                            Orientation = StackOrientation.Horizontal,
                            IsVisible = true,
                            Children =
                            {
                            LaySobNot
                            }
                        };


                        // This grey row holds the image, description and badge, and carries the
                        // tap recognizer, so a tap anywhere in it triggers the handler.
                        var BGpadding = new StackLayout
                        {
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            BackgroundColor = Color.FromHex("#E6E6E6"),
                            Spacing = 15,
                            HeightRequest = 40,
                            Padding = new Thickness(15, 15, 15, 15),
                            Orientation = StackOrientation.Horizontal,
                            Children =
                            {
                                imagem,
                                LayDesc,
                                NotStack
                            }
                        };


                        var frame = new Frame
                        {
                            BackgroundColor = Color.FromHex("#E6E6E6"),
                            Content = new StackLayout
                            {
                                Children = { BGpadding }
                            },
                            OutlineColor = Color.Gray,
                            Padding = new Thickness(3, 3, 3, 3)
                        };


                        LayList.Children.Add(frame);

                        var tapNotificacao = new TapGestureRecognizer();
                        // The handler captures this item's tipo and numNot plus the method's
                        // arguments, so each row acts on its own data. Types other than "ATV" and
                        // "MSG" do nothing when tapped.
                        tapNotificacao.Tapped += async (sender, e) =>
                        {
                            if(tipo == "ATV")
                            {
                                try
                                {
                                    // The activity page link is built from the accent-free curso
                                    // and turma with escola, etapa and codigo; navigation errors
                                    // are ignored.
                                    await Navigation.PushAsync(new Web("http://atividades.schoolportal.example/atividades/atividades_pais.html?escola="+escola +"&etapa="+etapa +"&curso="+ curso +"&mat="+curso +"&turma="+turma +"&req=0&aluno="+ codigo +""));
                                }
                                catch { }

                            }
                            else if(tipo == "MSG")
                            {
                                // The badge shows "0" before the connectivity check, so it is
                                // cleared even when no connection is found.
                                numNot.Text = "0";
                                try
                                {
                                    if(CrossConnectivity.Current.IsConnected == true)

                                    {
                                        // The course passed on is read back from the "cur"
                                        // property, which holds the original text with accents,
                                        // unlike the values used in the ATV link.
                                        await Navigation.PushAsync(new ConectPessoas(escola, nomeAluno, codigo, foto, Application.Current.Properties["cur"].ToString(), token));
                                    }
                                    else
                                    {
                                       // Without a connection only this alert appears and the user
                                       // stays on the list.
                                       DisplayAlert("Erro", "Verifique sua Conexão com a internet", "OK");
                                    }
                                }
                                catch { }
                            }

                        };

                        BGpadding.GestureRecognizers.Add(tapNotificacao);
                    }
                }
            }
            // Checked after the loop, so when several entries are returned only the last one's
            // retorno decides.
            if (retorno == "False")
            {
                // With a null accept button and "OK" as cancel, the alert returns false when OK is
                // pressed, so pressing OK is what starts the session restart.
                var reiniciar = await this.DisplayAlert("O Token é inválido", "Reiniciar Sessão", null, "OK");
                if (reiniciar == false)
                {
                    page = 1;
                    if (Device.OS == TargetPlatform.iOS)
                    {
                        // Inserting Login("1") beneath this page and then popping leaves Login on
                        // top, with no back step to this list.
                        Navigation.InsertPageBefore(new Login("1"), this);
                        await Navigation.PopAsync();
                    }

                    else
                    {
                        Navigation.InsertPageBefore(new Login("1"), this);
                        await Navigation.PopAsync();
                    }
                }
            }
            }
            catch
            {
                DisplayAlert("Erro", "Opps aconteceu um erro inesperado, tente novamente !", "OK");
            }
            // Reached after both the normal path and the catch, so the indicator is turned off
            // however this call ends.
            ActivityIndicatorLayout.IsVisible = false;
            activ.IsVisible = false;
            activ.IsRunning = false;
            return saida;
            
        }

        /// <summary>
        /// Holds one notification's type, image URL, description and count as the raw strings read
        /// from JSON; the count is shown as text and never parsed.
        /// </summary>
        public class notificacoesList
        {
            public notificacoesList(string tipo, string urlImagem, string descricao, string qtde)
            {
                Tipo = tipo;
                UrlImagem = urlImagem;
                Descricao = descricao;
                Qtde = qtde;
            }
            public string Tipo { get; set; }
            public string UrlImagem { get; set; }
            public string Descricao { get; set; }
            public string Qtde { get; set; }

        }
    }
}
