/*
 * Shows a student's name, class, photo and phase description, then downloads that student's
 * questionnaire answers as a JSON array and lists them. The constructor fills the header and
 * starts GetAsync, which turns each array element into a RespostaQuestionarioDivisao, keeps them
 * in respList and binds that list to the ListView. RespLayout builds each row, showing either the
 * answer text or the answer image, as chosen by the indImg argument. The loading indicator is
 * shown in the constructor and hidden when GetAsync ends, whether or not the load succeeded.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using Xamarin.Forms;

namespace App1
{
	public partial class QuestionarioResposta : ContentPage
	{
		/// <summary>
		/// Row model whose properties are set only by the constructor; TituloBloco is not among its
		/// arguments and so stays null.
		/// </summary>
		public class RespostaQuestionarioDivisao
		{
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
			public bool IndImg { get; private set; }
			public bool IndTexto { get; private set; }

			public RespostaQuestionarioDivisao(
				string tokenValido,
				string idQuestao,
				string titulo,
				string descricao,
				string relativoID,
				string tituloResp,
				string idBloco,
				string imagemResp,
				string indDivisao,
                bool indImg,
                bool indTexto
				)
			{
				this.TokenValido = tokenValido;
				this.IdQuestao = idQuestao;
				this.IdBloco = idBloco;

				this.Titulo = titulo;
				this.Descricao = descricao;
				this.IndDivisao = indDivisao;
				this.RelativoId = relativoID;
				this.TituloResp = tituloResp;
				this.ImagemResp = imagemResp;
				this.IndImg = indImg;
				this.IndTexto = indTexto;
			} 
		} 
 
		/// <summary>
		/// Filled by GetAsync and then handed to the ListView as ItemsSource; being a plain List,
		/// it raises no change events, so the view sees only what it holds when assigned.
		/// </summary>
		List<RespostaQuestionarioDivisao> respList = new List<RespostaQuestionarioDivisao>(); 
 
		public QuestionarioResposta(string tituloRelatorio, string titulo, string token, string escola, string etapa, string curso, string serie, string turma, string codigo, string nomeAluno, 
		                            string fotoAluno, string idQuestionario, string idBloco, string divisao, string relativo, string indImg, string indTexto, string fase, string descriFase, string pg)
		{
			InitializeComponent();

			activ.IsRunning = true;
			this.ActivityIndicatorLayout.IsVisible = true;

			Title = titulo; 
			NomeAluno.Text = "Nome: "+ nomeAluno;
			TurmaAluno.Text = "Turma: "+ turma;
			tituloQuest.Text = tituloRelatorio;
			imgFoto.Source = fotoAluno;
			txtDescriFase.Text = descriFase;

			// The exact string "True" selects image rows and any other value, null included,
			// selects text rows, so indTexto always ends as the opposite of indImg.
			if (indImg == "True") {
				indTexto = "False";
			} else {
				indTexto = "True";
			}

			GetAsync(token, escola,idQuestionario, idBloco, divisao, relativo, codigo, etapa, fase, indImg, indTexto, pg); 
		}

		/// <summary>
		/// The page calls this as async void. An exception thrown while loading is told to the user,
		/// and the indicator is hidden all the same.
		/// </summary>
		public async void GetAsync(string token, string escola, string idQuestionario, string idBloco, string divisao, string relativo, 
		                    string codigo, string etapa, string fase, string indImg, string indTexto, string pg)
		{
			// The token is placeholder 9 although it comes first in the query; every value is
			// inserted exactly as passed.
			var uri = string.Format("https://api.schoolportal.example/SchoolPortalAPI/questionario/Questoes/json?token={9}&escola={0}&idQuestionario={1}&idBloco={2}&divisao={3}&relativo={4}&codigo={5}&etapa={6}&fase={7}&pg={8}", escola, idQuestionario, idBloco, divisao, relativo, codigo,etapa,fase, pg, token);


			try
			{
				using HttpClient httpClient = new HttpClient();
				httpClient.DefaultRequestHeaders.Add("User-Agent", "Other");
				var httpResponse = await httpClient.GetAsync(uri);
				// A non-success status throws here, so nothing after this line runs but the catch below.
				httpResponse.EnsureSuccessStatusCode(); 
				string stringData = await httpResponse.Content.ReadAsStringAsync(); 
				DisplayAlert("",idQuestionario + "-" + idBloco + "-" + divisao + "-" + relativo + "-" + pg, "OK");

				// A body that is not a JSON array throws here and lands in the catch.
				JArray array = JArray.Parse(stringData);
				int quantidade = 0;
				foreach (var item in array)
				{
					string tokenValido = item.Value<string>("tokenValido");  
					string idQuestao = item.Value<string>("idQuestao");
				    // Each item's idBloco replaces the parameter, so the row stores the block sent
				    // by the server.
				    idBloco = item.Value<string>("idBloco");   
					string titulo = item.Value<string>("titulo");
					string descricao = item.Value<string>("descricao");
					string indDivisao = item.Value<string>("indDivisao");
					string relativoID = item.Value<string>("relativoID");
					string tituloResp = item.Value<string>("tituloResp");
					// A missing imagemResp yields null, and the concatenation then ends at the
					// school's folder.
					string imagemResp = "http://docs.schoolportal.example/colegios/" + escola + "/" + item.Value<string>("imagemResp");
							 
					// Only an exactly empty title is skipped; a missing one is null and still
					// counts.
					if(tituloResp != "")
	                {
						quantidade = (quantidade + 1);
	                }

					// indImg and indTexto are the same for every row; Convert.ToBoolean accepts
					// "True" or "False" in any case, and another string throws into the catch.
					respList.Add(new RespostaQuestionarioDivisao(tokenValido, idQuestao, titulo, descricao, relativoID, "Resposta: "+tituloResp, idBloco, imagemResp,
					                                             indDivisao, Convert.ToBoolean(indImg), Convert.ToBoolean(indTexto)));
				}
				if(respList.Count == 0){
					respList.Clear();
					list.IsVisible = false;
					semDados.IsVisible = true;
				}
				// Either an empty array or items whose titles are all empty hide the list, so
				// three items all with tituloResp "" leave quantidade at 0 and show semDados.
				if(quantidade == 0){
					respList.Clear();
					list.IsVisible = false;
					semDados.IsVisible = true;
				}

				list.ItemsSource = respList;
				list.HasUnevenRows = true;
				list.ItemTemplate = new DataTemplate(typeof(RespLayout));
				list.SeparatorColor = Color.Black;
				GC.Collect();
			}
			catch
			{
				DisplayAlert("Erro", "Opps aconteceu um erro inesperado, tente novamente !", "OK");
			}
			// Reached after the try and after the catch alike, since the catch swallows every
			// exception.
			activ.IsRunning = false;
			this.ActivityIndicatorLayout.IsVisible = false;
		}
    }

	/// <summary>
	/// Reads Titulo, TituloResp, IndTexto, ImagemResp and IndImg by name at run time through
	/// dynamic, so a binding context without them fails only when the cell is bound.
	/// </summary>
	public class RespLayout : ViewCell
	{
		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();

			//a celula solta da lista fica sem dados
			if (BindingContext == null) return;

			dynamic resposta = BindingContext;

			// A new layout is built on each binding change, so a reused cell shows only the
			// current row's data.
			View = new StackLayout
			{
				Spacing = 0,
				Padding = new Thickness(5, 10, 5, 10),
				Children =
				{
					new Label { Text = resposta.Titulo, TextColor = Color.Gray, FontAttributes = FontAttributes.Bold },
					new Label { Text = resposta.TituloResp, TextColor = Color.Gray, IsVisible = resposta.IndTexto },
					new Image { Source = resposta.ImagemResp, IsVisible = resposta.IndImg }
				}
			};
		}
	}
}
