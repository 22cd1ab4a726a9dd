/*
 * Shows a detailed grade breakdown for one discipline. The constructor reads session values from
 * the application properties, and notas keeps a busy indicator visible while GetAsync fetches the
 * partial grades. GetAsync flattens the reply's tree of subdisciplines, groups and evaluations
 * into NotasList, marks each row's kind in Avaliacoes, and binds the list. notasDetalhadasLayout
 * draws each row according to that marker. An invalid token on WinPhone clears the session, and
 * any exception shows an error alert and pops to the root page.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace App1
{
    public partial class NotasDetalhadas : ContentPage
    {


        /// <summary>
        /// Counts subdiscipline header rows; it is never reset, so once any item has produced a
        /// header, the empty-discipline placeholder is not added for later items.
        /// </summary>
        int contador;
        private List<Notas> NotasList = new List<Notas>();
        /// <summary>
        /// position indexes the reply's disciplinas array; titulo only extends the page title.
        /// </summary>
        public NotasDetalhadas(int position, String titulo)
        {

            InitializeComponent();
            Title = "Notas Detalhadas - " + titulo;

            // Application.Current.Properties must already hold all seven keys; the indexer throws
            // on a missing one before any request is made.
            var escola = Application.Current.Properties["Escola"];
            var nome = Application.Current.Properties["NomeAluno"];
            var token = Application.Current.Properties["Token"];
            var codigo = Application.Current.Properties["Codigo"];
            var curso = Application.Current.Properties["Curso"];
            var etapa = Application.Current.Properties["Etapa"];
            var fase = Application.Current.Properties["Fase"];

            txtRodape.Text = nome.ToString();


            // notas is async void, so the constructor returns while the request is still running.
            notas(token.ToString(), escola.ToString(), etapa.ToString(), curso.ToString(), codigo.ToString(), fase.ToString(), position);




        }
        /// <summary>
        /// Hides the indicator only after GetAsync returns, which also happens after its catch
        /// block has swallowed an error.
        /// </summary>
        public async void notas(String token, String colegio, String etapa, String curso, String codigo, String fase, int position)
        {
            activ.IsRunning = true;
            ActivityIndicatorLayout.IsVisible = true;
            await GetAsync(position, "https://api.gradesportal.example/GradesApi/Aluno/NotasParciais?token=" + token + "&escola=" + colegio + "&etapa=" + etapa + "&curso=" + curso + "&codigo=" + codigo + "&fase=" + fase);
            activ.IsRunning = false;
            ActivityIndicatorLayout.IsVisible = false;
        }

        /// <summary>
        /// One display row. Avaliacoes holds the row kind read by notasDetalhadasLayout, not data.
        /// </summary>
        public class Notas
        {

            public Notas(string descricao, string calculo, string nota, string peso, string notaMax, String avaliacoes)
            {
                Descricao = descricao;
                Calculo = calculo;
                Nota = nota;
                Peso = peso;
                NotaMax = notaMax;
                Avaliacoes = avaliacoes;
            }
            public String Descricao { get; private set; }
            public String Calculo { get; private set; }
            public String Nota { get; private set; }
            public String Peso { get; private set; }
            public String NotaMax { get; private set; }
            public String Avaliacoes { get; private set; }


        }

        /// <summary>
        /// Appends rows in depth-first order, so each header comes before its groups and each group
        /// before its evaluations; the list shows them in that order.
        /// </summary>
        public async Task<List<string>> GetAsync(int position, string endereco)
        {

            var uri = string.Format(endereco);
            using var httpClient = new HttpClient();

            httpClient.DefaultRequestHeaders.Add("User-Agent", "Other");
            List<string> ret = new List<string>();
            try
            {

                //**** HTTP GET
                var response = await httpClient.GetAsync(uri);
                // **** resposta texto   
                var responseText = await response.Content.ReadAsStringAsync();
                // Wrapping the body in brackets turns a single JSON object into a one-element
                // array, so the outer foreach runs once over it.
                String resp = "[" + responseText + "]";

                JArray jsonVal = JArray.Parse(resp);



                foreach (var item in jsonVal)
                {
                    var disciplinas = item["disciplinas"];
                    // An out-of-range position or a missing subDisciplinas key throws here, which
                    // ends in the catch block.
                    foreach (var subDisciplina in disciplinas[position]["subDisciplinas"])
                    {


                        String descricao = subDisciplina.Value<string>("descricao");
                        String nota = subDisciplina.Value<string>("nota");

                        // An empty subdiscipline description stands for the discipline itself, so
                        // the header takes the discipline's descricao and notaParcial. For
                        // example, notaParcial "7.5" gives the header grade "Nota:7.5".
                        if (descricao == "")
                        {
                            descricao = disciplinas[position].Value<string>("descricao");
                            nota = disciplinas[position].Value<string>("notaParcial");
                        }
                        NotasList.Add(new Notas(descricao, "", "Nota:" + nota, "", "", "0"));
                        contador++;


                        var grupos = subDisciplina["grupos"];



                        foreach (var grupo in grupos)
                        {


                            String Calculo = grupo.Value<string>("calculo");
                            String Descricao = grupo.Value<string>("descricao");
                            String Peso = grupo.Value<string>("peso");
                            String Nota = grupo.Value<string>("nota");
                            String NotaMax = grupo.Value<string>("notaMax");


                            NotasList.Add(new Notas(Descricao, Calculo, Nota, Peso, NotaMax, "1"));


                            foreach (var avaliacao in grupo["avaliacoes"])
                            {


                                String descricaoav = avaliacao.Value<string>("descricao");
                                String notaav = avaliacao.Value<string>("nota");
                                String pesoav = avaliacao.Value<string>("peso");
                                String notamaxav = avaliacao.Value<string>("notaMax");


                                NotasList.Add(new Notas(descricaoav, "", notaav, pesoav, notamaxav, ""));

                            }
                        }
                    }
                    // The placeholder puts its text in Calculo, which the layout shows because the
                    // row's kind is neither "0" nor "1".
                    if (contador == 0)
                    {

                        NotasList.Add(new Notas("", "Não existem nostas para esta disciplina nesta fase", "", "", "", ""));

                    }
                }


                // With a null accept button, DisplayAlert returns false when OK is pressed. So OK
                // clears the session, inserts a new Login below the current root and pops to it,
                // making Login the root.
                if (Device.OS == TargetPlatform.WinPhone)
                {
                    if (jsonVal[0].Value<string>("tokenValido") == "False")
                    {
                        var disp = await DisplayAlert("O Token é inválido", "Reiniciar Sessão", null, "OK");
                        if (disp == false)
                        {
                            Application.Current.Properties.Clear();
                            Navigation.InsertPageBefore(new Login("0"), Navigation.NavigationStack.First());
                            Navigation.PopToRootAsync(true);
                            return ret;
                        }
                    }
                }
                BindingContext = NotasList;
                list.ItemsSource = NotasList;
                list.HasUnevenRows = true;
                list.VerticalOptions = LayoutOptions.FillAndExpand;
                list.ItemTemplate = new DataTemplate(typeof(notasDetalhadasLayout));



                // Repeats the token check after binding; here OK clears the session and removes
                // only the topmost page.
                if (Device.OS == TargetPlatform.WinPhone)
                {
                    if (jsonVal[0].Value<string>("tokenValido") == "False")
                    {
                        var disp = await DisplayAlert("O Token é inválido", "Reiniciar Sessão", null, "OK");
                        if (disp == false)
                        {
                            Application.Current.Properties.Clear();
                            var count = Navigation.NavigationStack.Count();
                            Navigation.RemovePage(Navigation.NavigationStack[count - 1]);


                        }
                    }
                }


                jsonVal = null;

            }
            catch
            {

                // Network, parse and index failures all land here. Neither call is awaited, so the
                // pop starts while the alert is still showing.
                DisplayAlert("Erro", "Opps aconteceu um erro inesperado, tente novamente !", "OK");
                Navigation.PopToRootAsync();
            }

            return ret;
        }


    }

    public class notasDetalhadasLayout : ViewCell
    {
        /// <summary>
        /// Builds the row in code each time a Notas is assigned, so the layout can depend on the
        /// row kind.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            //a celula solta da lista fica sem dados
            if (BindingContext == null) return;

            // dynamic reads the Notas properties by name at run time, so a context lacking them
            // fails only when the cell is built.
            dynamic notas = BindingContext;
            string avaliacoes = notas.Avaliacoes;

            var descricao = new Label { Text = notas.Descricao, TextColor = Color.Gray, HorizontalOptions = LayoutOptions.StartAndExpand };
            var linha = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(5, 10, 5, 10),
                Children = { descricao }
            };

            //"0" disciplina, "1" grupo de avaliacoes, "" avaliacao
            if (avaliacoes == "0")
            {
                descricao.FontAttributes = FontAttributes.Bold;
                linha.BackgroundColor = Color.FromHex("#E6E6E6");
                linha.Children.Add(new Label { Text = notas.Nota, FontAttributes = FontAttributes.Bold });
            }
            else
            {
                if (avaliacoes == "1")
                {
                    descricao.FontAttributes = FontAttributes.Bold;
                }
                else
                {
                    // Evaluation rows get a 20-unit left indent so they sit under their group.
                    linha.Padding = new Thickness(20, 5, 5, 5);
                }
                linha.Children.Add(new Label { Text = notas.Calculo, TextColor = Color.Gray });
                // The fixed 40-unit widths keep weight, grade and maximum grade aligned as columns
                // across group and evaluation rows.
                linha.Children.Add(new Label { Text = notas.Peso, WidthRequest = 40 });
                linha.Children.Add(new Label { Text = notas.Nota, WidthRequest = 40 });
                linha.Children.Add(new Label { Text = notas.NotaMax, WidthRequest = 40 });
            }

            View = linha;
        }
    }
}
