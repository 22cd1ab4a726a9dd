/*
 * Runs the app's login screen, with NavPage making Login the root of the navigation stack. Tapping
 * the button stores the school and code in Application.Current.Properties, then calls GetAsync
 * when online. GetAsync sends the credentials to the remote login endpoint and saves each returned
 * token under "Token". It opens Inicial when the response reports autenticado, and otherwise shows
 * an alert.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace App1
{
    public class NavPage : NavigationPage
    {
        /// <summary>
        /// The "0" passed here is never read by the Login constructor.
        /// </summary>
        public NavPage() : base(new Login("0"))   
        {

        }
    }

    public partial class Login : ContentPage
    {
        public Login(string pg)
        {

            InitializeComponent();
            txtLogin.Text = "";
            txtSenha.Text = "";
			NavigationPage.SetHasNavigationBar(this, false);

            // Non-iOS devices get a larger logo, while iOS gets fixed entry heights and a
            // transparent button with blue text.
            if (Device.OS != TargetPlatform.iOS)
            {
                imgLogo.WidthRequest = 450;
                imgLogo.HeightRequest = 200;
            }
            else
            {
                txtLogin.HeightRequest = 30;
                txtSenha.HeightRequest = 30;
                entrar.BackgroundColor = Color.Transparent;
    			entrar.TextColor = Color.FromHex("#1971b9");
            }
           

            var escola = "PRIBETRO";

            // Both values are stored before any tap, so "Escola" is already set even if the user
            // never tries to log in.
            Application.Current.Properties["variavelButtonEsconde"] = "1";
            Application.Current.Properties["Escola"] = escola;
            Application.Current.SavePropertiesAsync();

			entrar.Clicked += async (sender, e) => {
				
                Application.Current.Properties["Escola"] = escola;
                Application.Current.SavePropertiesAsync();

				// Controls stay locked and the spinner runs while the request is in flight. They
				// are restored after the await in every case, because GetAsync catches its own
				// errors.
				entrar.IsEnabled = false;
                txtLogin.IsEnabled = false;
                activ.IsVisible = true;
                activ.IsRunning = true;

				Application.Current.Properties["Codigo"] = txtLogin.Text;
				Application.Current.SavePropertiesAsync();

                if (Plugin.Connectivity.CrossConnectivity.Current.IsConnected)
				{
    				await GetAsync(Application.Current.Properties["Escola"].ToString(), txtLogin.Text, txtSenha.Text);
				    txtLogin.Text = "";
				    txtSenha.Text = "";

				}
				else
				{
                    DisplayAlert("Erro", "Verifique sua Conexão com a internet", "OK");
                }

				activ.IsRunning = false;
                activ.IsVisible = false;
				entrar.IsEnabled = true;
                txtLogin.IsEnabled = true;
                txtSenha.IsEnabled = true;

				
			};
		}


        //VERIFICA SE O LOGIN É VALIDO
        public async Task<List<string>> GetAsync(string escola, string codigo, string senha)
        {
            List<string> tokens = new List<string>();
			try
			{
				// Each value is URI-escaped and null becomes an empty string, so characters such
				// as & or spaces cannot break the query.
				var text = string.Format("https://api.brilarex.example/BrilaRexAPI/Aluno/LoginGet/json?escola=" + Uri.EscapeDataString(escola ?? "") + "&login=" + Uri.EscapeDataString(codigo ?? "") + "&senha=" + Uri.EscapeDataString(senha ?? ""));

				using (var client = new HttpClient())
				{
					client.DefaultRequestHeaders.Add("User-Agent", "Other");
					var response = await client.
						GetAsync(text);
					response.EnsureSuccessStatusCode();
					var result = await response.Content.ReadAsStringAsync();
					// The brackets turn a single JSON object into a one-element array, so
					// {"token":"x","autenticado":true} runs the loop once.
					var result2 = "[" + result + "]";
					var jarray = JArray.Parse(result2);
					foreach (var responseuserDet in jarray)
					{
                        string token = responseuserDet.Value<string>("token");
                        var autenticado = responseuserDet.Value<bool>("autenticado");


						// The token is saved and returned even when autenticado is false.
						Application.Current.Properties["Token"] = token;
                        Application.Current.SavePropertiesAsync();
                        tokens.Add(token);

						if (autenticado == true)
						{
							await Navigation.PushAsync(new Inicial(escola));
						}
						else
						{
							DisplayAlert("Erro", "Senha ou Login Incorretos", "OK");
						}
					}
				}
			}
			catch
			{
				// A network failure, a non-success status or bad JSON all end here, returning
				// whatever tokens were collected so far, usually none.
				DisplayAlert("Erro", "Opps aconteceu um erro inesperado, tente novamente !", "OK");
			}
			return tokens;

		}
    }
}
