using System;
using System.Runtime.Serialization.Json;
using Xamarin.Forms;
using Plugin.Connectivity;

namespace App1
{
    public partial class Web : ContentPage
    {
        public Web(string url)
        {
            InitializeComponent();
            url = removerAcentos.remover(url);

            // On Android both the navigation bar and the back button are hidden, so only the web
            // view shows.
            if (Device.OS == TargetPlatform.Android)
            {
                NavigationPage.SetHasBackButton(this, false);
                NavigationPage.SetHasNavigationBar(this, false);
            }           
            try
            {
                var webView = new WebView
                {
                    Source = new UrlWebViewSource { Url = url },
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                webViewPage.Children.Add(webView);
                if (Device.OS != TargetPlatform.iOS)
                {
                    webView.Navigating += (s, e) =>
                    {
                        // Because url is the page's starting address, an https start URL sends
                        // every navigation out of the view.
                        if (e.Url.StartsWith("http") || url.StartsWith("https://"))
                        {
                            try
                            {
                                Device.OpenUri(new Uri(e.Url));

                            }
                            catch (Exception) { };
                            // Cancelling here keeps the web view on its current page, even when
                            // opening the URI threw.
                            e.Cancel = true;
                        }
                    };
                }
            } catch   {

                DisplayAlert("Erro", "Verifique sua Conexão com a internet", "OK");

                Navigation.PopToRootAsync();
            }
        }
    }
}
