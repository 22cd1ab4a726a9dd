/*
 * Shows one student's questionnaire as a list of divisions, each fetched as a question row from a
 * web API, and opens the answer page for the row the user taps. The constructor fills the header,
 * starts the activity indicator and starts GetAsync without awaiting it, so the page appears
 * before the data arrives. GetAsync parses a JSON array into DadosQuestionarioDivisao rows, binds
 * them to the list and hides the indicator whether the request succeeds or fails. DadosLayout
 * draws each row from its Descricao.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;

namespace App1
{
	public partial class QuestionarioDivisao : ContentPage
	{

		public QuestionarioDivisao (string tituloRelatorio, string titulo, string token, string escola, string etapa, string curso, string serie, string turma, string codigo, string nomeAluno, string fotoAluno, string idQuestionario, string idBloco, string indImg, string indTexto, string fase, string descriFase, string pg)
		{
			InitializeComponent ();

			activ.IsRunning = true;
			ActivityIndicatorLayout.IsVisible = true;

			this.Title = titulo;

			NomeAluno.Text = "Nome: " + nomeAluno;
			TurmaAluno.Text = "Turma: " + turma;
			tituloQuest.Text = tituloRelatorio;
			imgFoto.Source = fotoAluno;
			txtDescriFase.Text = descriFase;

			// Not awaited: the constructor returns at once, and the indicator started above stays
			// on until GetAsync ends.
			GetAsync(token, escola, etapa, codigo, idQuestionario, idBloco, fase, pg);

			list.ItemSelected += async (sender, e) => 
			{
			dynamic da = e.SelectedItem as DadosQuestionarioDivisao;

				if (e.SelectedItem != null)
				{
				// Rows with an empty IdQuestao stay on this page; rows that have one open
				// QuestionarioResposta with that row's IdBloco and IdQuestao, while the other
				// values are passed on from this page.
				if (da.IdQuestao != "")
					{
						await Navigation.PushAsync(new QuestionarioResposta(tituloRelatorio, titulo, token, escola, etapa, curso, serie, turma, codigo, nomeAluno, fotoAluno, idQuestionario, da.IdBloco, "0", da.IdQuestao, indImg, indTexto, fase, descriFase, pg));
					}
					((ListView)sender).SelectedItem = null;
				}
			};
		}

		/// <summary>
		/// Rows are only ever added, so each GetAsync call appends to what earlier calls loaded.
		/// </summary>
		private List<DadosQuestionarioDivisao> dadosList = new List<DadosQuestionarioDivisao>();

		public async void GetAsync(string token, string escola, string etapa, string codigo, string idQuestionario, string idBloc, string fase, string pg)
		{
			// The request asks for the divided view through divisao=1 and relativo=0; every other
			// parameter comes from the constructor.
			var query = "https://api.school-portal.example/SchoolApi/" + "questionario/Questoes/json?token=" + token + "&escola=" + escola + "&idQuestionario=" + idQuestionario + "&idBloco=" + idBloc + "&divisao=1&relativo=0&codigo=" + codigo + "&etapa=" + etapa + "&fase=" + fase + "&pg=" + pg;

			try
			{
				using var client = new HttpClient();
				client.DefaultRequestHeaders.Add("User-Agent", "Other");
				var resposta = await client.GetAsync(query);


				// A non-success status throws here, so the list is never filled; the catch below tells
				// the user and the indicator is hidden.
				resposta.EnsureSuccessStatusCode();

				var content = await resposta.Content.ReadAsStringAsync();

				// The body must be a top-level JSON array, or parsing throws into the catch below;
				// a key missing from an item yields null for that field.
				foreach (var item in JArray.Parse(content))
				{
					var tokenValido = item.Value<string>("tokenValido");
					var idQuestao = item.Value<string>("idQuestao");
					var idBloco = item.Value<string>("idBloco");
					var titulo = item.Value<string>("titulo");
					var descricao = item.Value<string>("descricao");
					var indDivi = item.Value<string>("indDivisao");

					var relativo = item.Value<string>("relativoID");
					var tituloResp = item.Value<string>("tituloResp");
					var imagemResp = item.Value<string>("imagemResp");

					dadosList.Add(new DadosQuestionarioDivisao(tokenValido, idQuestao, titulo, descricao, relativo, tituloResp, idBloco, imagemResp, indDivi));
				}

				// For an empty array the list is hidden and the semDados message shown, but
				// ItemsSource is still set below.
				if (dadosList.Count == 0) {

					dadosList.Clear ();

					list.IsVisible = false;
					semDados.IsVisible = true;
				}

				list.ItemsSource = dadosList;
				list.HasUnevenRows = true;
				list.ItemTemplate = new DataTemplate(typeof(DadosLayout));
			}
			catch
			{
				// Not awaited, so the indicator is hidden while the alert is still open.
				DisplayAlert("Erro", "Opps aconteceu um erro inesperado, tente novamente !", "OK");
			}
			activ.IsRunning = false;
			ActivityIndicatorLayout.IsVisible = false;
		}


		/// <summary>
		/// Holds one API item as read-only strings; the constructor's argument order must match the
		/// call in GetAsync.
		/// </summary>
		public class DadosQuestionarioDivisao
		{
			public DadosQuestionarioDivisao(string tokenValido, string idQuestao, string titulo, string descricao, string relativoID, string tituloResp, string idBloco, string imagemResp, string indDivisao)
			{
				this.TokenValido = tokenValido;
				this.IdQuestao = idQuestao;
				this.Titulo = titulo;
				this.Descricao = descricao;
				this.RelativoId = relativoID;
				this.TituloResp = tituloResp;
				this.ImagemResp = imagemResp;
				this.IdBloco = idBloco;
				this.IndDivisao = indDivisao;
			}
			public string TokenValido { get; private set; }
			public string IdQuestao { get; private set; }
			public string Titulo { get; private set; }
			public string Descricao { get; private set; }
			public string RelativoId { get; private set; }
			public string TituloResp { get; private set; }
			public string IdBloco { get; private set; }
			public string TituloBloco { get; private set; }
			public string ImagemResp { get; private set; }
			public string IndDivisao { get; private set; }
		}
	}

	public class DadosLayout : ViewCell
	{
		/// <summary>
		/// Builds the cell again every time its binding context changes. Dynamic binding means any
		/// bound object with a Descricao property works, and a missing property throws at run time.
		/// </summary>
		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();
			dynamic x = base.BindingContext;

			var titulo = new Label
			{
				FontFamily = "HelveticaNeue-Medium",
                VerticalOptions = LayoutOptions.Center,
				Text = x.Descricao,
				TextColor = Color.Gray,
				FontAttributes = FontAttributes.Bold
			};

			var ls = new StackLayout
			{
				Spacing = 0,
				Padding = new Thickness(5, 10, 5, 10),
				Orientation = StackOrientation.Vertical,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Children = { titulo }
			};

			titulo.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
			ls.Padding = new Thickness(5, 10, 5, 10);

			View = ls;
		}
	}
}
