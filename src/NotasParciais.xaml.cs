/*
 * Shows a student's partial grades by phase on a master-detail page, with a side menu for
 * switching between the students tied to the session. The constructor reads the session values
 * from Application.Current.Properties, then asks the grades service for phase 1 through fases and
 * for the student list through alunos. Both go through GetAsync, which parses the JSON and,
 * depending on the request type, rebuilds the side menu or the phase buttons and the grades list.
 * Changing the phase (action sheet, phase button) or the student writes the new value back into
 * the shared properties and calls fases again. notasParciaisLayout draws each grade row.
 */
using Newtonsoft.Json.Linq;
using Plugin.Connectivity;
using Plugin.Geolocator;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace App1
{
    public partial class NotasParciais : MasterDetailPage
    {
		/// <summary>
		/// One student entry from the student-list response, kept so that picking it in the side
		/// menu can copy every field back into the app properties.
		/// </summary>
		public class NomeAlunoFinan
		{
			public string Name { get; private set; }
			public string Codigo { get; private set; }
			public string Image { get; private set; }
			public string Etapa { get; private set; }
			public string Curso { get; private set; }
			public string Turma { get; private set; }
			public string NomeCurso { get; private set; }
			public string NomeTurma { get; private set; }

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
		}

		/// <summary>
		/// Items source of the side-menu ListView; GetAsync("aluno") appends to it.
		/// </summary>
		List<NomeAlunoFinan> AlunosListFinan = new List<NomeAlunoFinan>();

		/// <summary>
		/// One grade row; Notas is "" only for message rows, and the ItemSelected handler uses that
		/// to refuse navigation.
		/// </summary>
		public class DisciplinasNot
        {
            public string Descricao { get; private set; }
            public string Notas { get; private set; }
            public int Position { get; private set; }
            
            public DisciplinasNot(string descricao, string notas, int position)
            {
                Descricao = descricao;
                Notas = notas;

                //posição do item para enviar para tela de detalhes
                Position = position;
            }
        }

        /// <summary>
        /// Rows shown in the grades list, rebuilt on every "Fase" response.
        /// </summary>
        List<DisciplinasNot> DisciplinasListNot = new List<DisciplinasNot>();

		/// <summary>
		/// Pairs a phase label with the phase code that is sent in the fase query parameter.
		/// </summary>
		public class DescriFases
		{
			public string Descricao { get; private set; }
			public string Fase { get; private set; }

			public DescriFases(string descricao, string fase)
			{
				Descricao = descricao;
				Fase = fase;
			}
		}

		/// <summary>
		/// Phases of the last "Fase" response; the btPrincipal action sheet lists their Descricao
		/// values and maps the choice back to Fase.
		/// </summary>
		List<DescriFases> descriFases = new List<DescriFases>();

		public NotasParciais()
        {
            InitializeComponent();

            // Stretches the activity indicator so it fills the row on Windows.
            if(Device.OS == TargetPlatform.Windows)
            {
                activ.HorizontalOptions = LayoutOptions.FillAndExpand;
            }

			var tapgestrecPriv = new TapGestureRecognizer();
			tapgestrecPriv.Tapped += async (sender, e) =>
			{

				await Navigation.PushAsync(new Web("http://portal-escolar.example/politica-privacidade/"));

			};
			layPriv.GestureRecognizers.Add(tapgestrecPriv);

			if (Device.OS == TargetPlatform.Android)
			{
				NavigationPage.SetHasBackButton(this, false);
			}
			if(Device.OS != TargetPlatform.WinPhone)
			{
				tutOk.WidthRequest = 50;
			}
			// On Windows the tutorial closes itself after one second, and the timer runs after the
			// constructor ends, so it overrides the tutNot check below.
			if (Device.OS == TargetPlatform.Windows)
				{
					tutOk.IsVisible = false;

					Device.StartTimer(TimeSpan.FromSeconds(1), () =>
					{
					LaytutNot.IsVisible = false;
						return false;
					});
				}
                // These keys are read without ContainsKey, so the page expects them to be set
                // before it is built; a missing key throws here.
                var Escola = Application.Current.Properties["Escola"];
                var NomeAluno = Application.Current.Properties["NomeAluno"];
                var Token = Application.Current.Properties["Token"];
                var Codigo = Application.Current.Properties["Codigo"];
                var Curso = Application.Current.Properties["Curso"];
                var Etapa = Application.Current.Properties["Etapa"];
				// Every new page starts on phase 1, whatever phase was chosen before.
				Application.Current.Properties["Fase"] = "1";
				var fase = Application.Current.Properties["Fase"].ToString();

				if (CrossConnectivity.Current.IsConnected)
				{
					// botao "1" tells the "Fase" branch of GetAsync to put the first phase's label
					// on btPrincipal.
					fases(Token.ToString(), Escola.ToString(), Etapa.ToString(), Curso.ToString(), Codigo.ToString(), fase, "1");
					alunos(Token.ToString(), Escola.ToString());
				}
				else
				{
					DisplayAlert("Erro", "Verifique sua Conexão com a internet", "OK");
				}

				// tutNot "0" means the tutorial overlay is still wanted; any other value keeps it
				// hidden.
				if (Application.Current.Properties.ContainsKey("tutNot"))
				{
					if (Application.Current.Properties["tutNot"].ToString() == "0")
					{
						LaytutNot.IsVisible = true;
					}
					else
					{
						LaytutNot.IsVisible = false;
					}
				}
				else {
					// Stored as an int, but every later check uses ToString(), and 0 gives "0", so
					// the comparisons still match.
					Application.Current.Properties["tutNot"] = 0;
					Application.Current.SavePropertiesAsync();
				}

				var tapgestrecImgCheck = new TapGestureRecognizer();
				// Toggles between showing and not showing the tutorial next time, and saves at
				// once so the choice persists.
				tapgestrecImgCheck.Tapped += async (sender, e) =>
				{
					if (Application.Current.Properties["tutNot"].ToString() == "0")
					{
						imgCheck.Source = "checado.png";
						Application.Current.Properties["tutNot"] = 1;    
						await Application.Current.SavePropertiesAsync();

					}
					else
					{
						imgCheck.Source = "checadoN.png";
						Application.Current.Properties["tutNot"] = 0;
						await Application.Current.SavePropertiesAsync();

					}
				};

				imgCheck.GestureRecognizers.Add(tapgestrecImgCheck);


            tutOk.Clicked += async (sender, e) =>
            {
                LaytutNot.IsVisible = false;

            };


			txtRodape.Text = NomeAluno.ToString();

			var plataforma = Device.OS;
			switch (plataforma)
			{
				default:
					btPrincipal.Clicked += async (object sender, EventArgs e) =>
					{
						// DisplayActionSheet returns null when the sheet is dismissed and
						// "Cancelar" when the cancel button is tapped; both cases are handled
						// below.
						string fasePicker = await DisplayActionSheet("Escolha a Fase", "Cancelar", null, descriFases.Select(descriFases => descriFases.Descricao).ToArray());

						if (fasePicker == null)
						{
							return;
						}
						else
						{
							if (fasePicker != null)
							{

								var fasebt = "";
								// Maps the chosen label back to its phase code; for example,
								// picking "2ª Fase" from [("1ª Fase","1"),("2ª Fase","2")] gives
								// fasebt "2" and stores Fase "2".
								foreach (var descriFases in this.descriFases)
								{
									if (descriFases.Descricao == fasePicker)
									{
										fasebt = descriFases.Fase;
										Application.Current.Properties["Fase"] = descriFases.Fase;
									}
								}
								if (fasePicker != "Cancelar")
								{
									btPrincipal.Text = fasePicker;
									// botao "0" keeps the text just set instead of resetting it to
									// the first phase.
									fases(Token.ToString(), Escola.ToString(), Etapa.ToString(), Curso.ToString(), Codigo.ToString(), fasebt, "0");
								}
							}
						}

					};
					break;
			}

			//apos clicar em qualquer disciplina da tela de notas parciais ela enviar a rota e os dados para tela de notas parciais detalhadas
            list.ItemSelected += async (sender, e) =>
            {
                if (e.SelectedItem != null)
                {


					DisciplinasNot item = e.SelectedItem as DisciplinasNot;
					var Itemposition = item.Position;

					// Only the placeholder and message rows have an empty Notas, because real
					// grades with no value are shown as "-", so those rows still open the detail
					// page.
					if(item.Notas == "")
					{
						 DisplayAlert("", "Não existem informações para esta fase", "OK");

					}else
					{
							try
							{
								// Position is the row's index in the disciplinas array, so with
								// [A, B, C], tapping B opens the detail page with 1 and "B".
								await Navigation.PushAsync(new NotasDetalhadas(Itemposition,item.Descricao));
							}
							catch
							{
							}
					}
					((ListView)sender).SelectedItem = null; // de-select the row

                    }
			 };
			// Hides the detail-page preview at once; the timers below play the hand gesture after
			// 4 s and bring the preview back after 7 s, and each one runs only once because it
			// returns false.
			ntDetalhadas();

			Device.StartTimer(TimeSpan.FromSeconds(4), () =>
			{
				arrasteMao();
				return false;
			});
			Device.StartTimer(TimeSpan.FromSeconds(7), () =>
			{
				imgNotasDetalhadas();
				return false;
			});


		}

		public async void ntDetalhadas()
		{
			await imgcelDetalhadas.ScaleTo(0);
		}

		/// <summary>
		/// Hand animation: it slides up and right over 2 s, then shrinks and grows back to look
		/// like a tap.
		/// </summary>
		public async void arrasteMao()
		{
			//arraste
			await imgMao.TranslateTo(100, -100, 2000);
			//normal
			await imgMao.ScaleTo(0.5, 200);
			//clique
			await imgMao.ScaleTo(1, 100);
		}

		public async void imgNotasDetalhadas()
		{
			await imgcelDetalhadas.ScaleTo(1, 300);
		}

		/// <summary>
		/// Downloads endereco and applies the response to the page according to tipo: "aluno"
		/// builds the side menu, "Fase" rebuilds the phase buttons and grades, and "fasebt" looks
		/// up the phase whose label equals botao and loads it. Any exception shows an error and
		/// returns to the root page.
		/// </summary>
		public async Task<List<string>> GetAsync(string tipo, string botao, string endereco)
		{

			List<string> list = new List<string>();
			try
			{
				endereco = string.Format(endereco, new object[0]);

				using HttpClient client = new HttpClient();

				client.DefaultRequestHeaders.Add("User-Agent", "Other");

				var taskResult = await (await client.GetAsync(endereco)).Content.ReadAsStringAsync();

				string json = taskResult;

				// Phase responses are a single object, so wrapping it in brackets lets the same
				// JArray loop read both kinds of response.
				if (tipo != "aluno")
				{
					json = "[" + taskResult + "]";
				}

				JArray array = JArray.Parse(json);
				int position = 0;

				if (tipo == "aluno")
				{

					foreach (JToken item in array)
					{
						var name = item.Value<string>("nome");
						var codigo = item.Value<string>("codigo");
						// The photo is fetched from the API by the student's encryptURL value, and
						// the ImageCell binds to it through Image.
						var image = "http://api.notasescolares.example/NotasAPI/AlunoFoto/appFoto?encryptURL=" + item.Value<string>("encryptURL") + "";
						var etapa = item.Value<string>("etapa");
						var curso = item.Value<string>("curso");
						var turma = item.Value<string>("turma");
						var nomeCurso = item.Value<string>("nomeCurso");
						var nomeTurma = item.Value<string>("nomeTurma");

						AlunosListFinan.Add(new NomeAlunoFinan(name, codigo, image, etapa, curso, turma, nomeCurso, nomeTurma));

					}

					// The template is built for ImageCell but sets TextCell properties; this works
					// because ImageCell derives from TextCell.
					var template = new DataTemplate(typeof(ImageCell));
					template.SetBinding(TextCell.TextProperty, "Name");
					template.SetBinding(TextCell.DetailProperty, "Codigo");
					template.SetValue(TextCell.TextColorProperty, Color.White);
					template.SetValue(TextCell.DetailColorProperty, Color.White);
					template.SetBinding(ImageCell.ImageSourceProperty, "Image");
					var listViewAluno = new ListView { ItemsSource = AlunosListFinan, ItemTemplate = template, BackgroundColor = Color.FromHex("#3C4250") };




					var sair = new Image { Source = "sair", HorizontalOptions = LayoutOptions.CenterAndExpand, HeightRequest = 15 };
					var sairImgCel = new StackLayout
					{
						Padding = new Thickness(10, 10, 10, 10),
						VerticalOptions = LayoutOptions.EndAndExpand,
						Spacing = 50,
						BackgroundColor = Color.FromHex("#3C4250"),
						Orientation = StackOrientation.Horizontal,
						Children =
				{
					sair
				}

					};
					Menu.Children.Add(listViewAluno);
					Menu.Children.Add(sairImgCel);
					var tapgestrecpsair = new TapGestureRecognizer();
					// Logout wipes every stored property, stops location updates, and puts a Login
					// page at the bottom of the stack so that popping to the root lands on it.
					tapgestrecpsair.Tapped += async (sender, e) =>
					{
						Application.Current.Properties.Clear();
						Application.Current.SavePropertiesAsync();
						Plugin.Geolocator.CrossGeolocator.Current.StopListeningAsync();
						try
						{
							Navigation.InsertPageBefore(new Login("0"), Navigation.NavigationStack.First());
							await Navigation.PopToRootAsync(true);
						}
						catch
						{

						}
					};
					sair.GestureRecognizers.Add(tapgestrecpsair);

					listViewAluno.ItemSelected += async (sender, e) =>
					{
						if (e.SelectedItem != null)
						{
							NomeAlunoFinan item = e.SelectedItem as NomeAlunoFinan;

							// Copies the chosen student into the shared properties, because fases,
							// Botoes_Clicked and the action sheet all read their query values from
							// there.
							Application.Current.Properties["NomeAluno"] = item.Name;
							var Codigo = Application.Current.Properties["Codigo"] = item.Codigo;
							var Curso = Application.Current.Properties["Curso"] = item.Curso;
							var Etapa = Application.Current.Properties["Etapa"] = item.Etapa;
							Application.Current.Properties["Turma"] = item.Turma;
							Application.Current.Properties["Foto"] = item.Image;
							Application.Current.Properties["NomeCurso"] = item.NomeCurso;
							Application.Current.Properties["NomeTurma"] = item.NomeTurma;

							var Escola = Application.Current.Properties["Escola"];
							var Token = Application.Current.Properties["Token"];
							// A student switch always starts back at phase 1, and botao "1"
							// relabels btPrincipal with that student's first phase.
							Application.Current.Properties["Fase"] = "1";

							var fase = Application.Current.Properties["Fase"].ToString();
							fases(Token.ToString(), Escola.ToString(), Etapa.ToString(), Curso.ToString(), Codigo.ToString(), fase, "1");

							base.OnAppearing();

							// Closes the side menu once the new student is loaded.
							IsPresented = false;

							txtRodape.Text = item.Name;
							((ListView)sender).SelectedItem = null; // de-select the row
						}
					};

					// The token flag is read from the first element; the alert's only button is
					// the cancel button "OK", so awaiting it returns false and the session is
					// cleared.
					if (array.Count > 0 && array[0].Value<string>("tokenValido") == "False")
					{
						if (await DisplayAlert("O Token é inválido", "Reiniciar Sessão", null, "OK") == false)
						{
							Application.Current.Properties.Clear();
							Navigation.InsertPageBefore(new Login("0"), Navigation.NavigationStack.First());
							Navigation.PopToRootAsync(true);
						}
					}
				}
				else if (tipo == "fasebt")
				{
					json = "[" + taskResult + "]";
					array = JArray.Parse(json);

					foreach (JToken item in array)
					{
						layoutBotoes.Children.Clear();

						// This local is named fases, which hides the method of the same name, so
						// the call below needs this.fases.
						JToken fases = item["fases"];


						foreach (JToken item1 in fases)
						{
							var descri = item1.Value<string>("descricao");
							var fase = item1.Value<string>("fase");

							if (botao == descri)
							{
								// botao "0" here, so btPrincipal keeps whatever text the caller
								// set.
								this.fases(Application.Current.Properties["Token"].ToString(), Application.Current.Properties["Escola"].ToString(), Application.Current.Properties["Etapa"].ToString(), Application.Current.Properties["Curso"].ToString(), Application.Current.Properties["Codigo"].ToString(), fase, "0");
							}
						}
					}

				}
				else if (tipo == "Fase")
				{
					// Buttons from an earlier phase load are removed before they are rebuilt, so
					// switching phases does not pile them up.
					layoutBotoes.Children.Clear();

					foreach (JToken item in array)
					{
						JToken fases = item["fases"];
						this.descriFases.Clear();

						foreach (JToken item1 in fases)
						{
							var descri = item1.Value<string>("descricao");
							var fase = item1.Value<string>("fase");
							descriFases.Add(new DescriFases(descri, fase));
							// position is only incremented here, so only the first phase can set
							// the main button text, and only when botao is "1".
							if (position == 0)
							{
								if (botao == "1") btPrincipal.Text = descri;
								position++;
							}
							// CommandParameter carries the phase code that Botoes_Clicked sends
							// back into fases.
							var bt = new Button
							{
								CommandParameter = fase,
								Text = descri,
								BackgroundColor = Color.FromHex("#565E71"),
								FontSize = 12,
								TextColor = Color.White,
								BorderColor = Color.FromHex("#355D90"),
								BorderWidth = 1
							};

							if (Device.OS != TargetPlatform.WinPhone)
							{
								bt.HeightRequest = 30;
							}
							else
							{
								// On Windows Phone the fonts get named sizes, and the negative
								// spacing packs the buttons together instead of using a fixed
								// height.
								notasText.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
								disciplinaText.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
								bt.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
								btPrincipal.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

								layoutBotoes.Spacing = -22;
							}

							bt.Clicked += Botoes_Clicked;
							layoutBotoes.Children.Add(bt);
						}
						DisciplinasListNot.Clear();
						// A response without phases has no grades, so its mensagem is shown as a
						// single row with no grade.
						if (fases.HasValues == true)
						{
							DisciplinasListNot.Clear();

							JToken disciplinas = item["disciplinas"];
							int position1 = 0;

							foreach (JToken item1 in disciplinas)
							{

								var descricao = item1.Value<string>("descricao");
								var nota = item1.Value<string>("nota");
								if (nota == "")
								{
									// An empty grade shows as "-" and keeps Notas non-empty, so
									// the row stays tappable.
									nota = "-";
								}

								DisciplinasListNot.Add(new DisciplinasNot(descricao, nota, position1));

								position1++;

							}
						}
						else
						{
							DisciplinasListNot.Add(new DisciplinasNot(item.Value<string>("mensagem"), "", 0));
						}
						// An empty disciplinas array still leaves one explanatory row, so the list
						// is never blank.
						if (DisciplinasListNot.Count == 0)
						{
							DisciplinasListNot.Add(new DisciplinasNot("Não existem informações para esta fase", "", 0));

						}
						BindingContext = DisciplinasListNot;
						this.list.ItemsSource = DisciplinasListNot;
						this.list.VerticalOptions = LayoutOptions.FillAndExpand;

						// Each row is drawn by notasParciaisLayout, which reads Descricao and
						// Notas from the bound DisciplinasNot.
						this.list.ItemTemplate = new DataTemplate(typeof(notasParciaisLayout));
					}
					if (Device.OS == TargetPlatform.WinPhone)
					{
						// Only Windows Phone checks the token on phase loads; it removes the top
						// page after the alert is closed.
						if (array[0].Value<string>("tokenValido") == "False")
						{

							if (await DisplayAlert("O Token é inválido", "Reiniciar Sessão", null, "OK") == false)
							{
								Application.Current.Properties.Clear();

								int count = Navigation.NavigationStack.Count();

								Navigation.RemovePage(Navigation.NavigationStack[count - 1]);
							}
						}
					}
				}
			}
			catch
			{

				// Any failure during download, parsing or UI building ends up here: the user is
				// told and the page stack goes back to its root.
				DisplayAlert("Erro", "Opps aconteceu um erro inesperado, tente novamente !", "OK");
				Navigation.PopToRootAsync();
			}
			return list;
		}

		//BUSCA A FASE NA TABELA DE ALUNOS E EXIBE O NOME DO ALUNO NO RODAPÉ
		public async void alunos(string token, string escola)
		{
			// Fills the side menu; the result list is not used.
			await GetAsync("aluno", "", "https://api.notasescolares.example/NotasAPI/Aluno/Lista/json?token=" + token + "&escola=" + escola + "");
		}

		//COM BASE NA FASE ENCONTRADA NOS ALUNOS, CARREGAR AS DISCIPLINAS E NOTAS
		public async void fases(string token, string colegio, string etapa, string curso, string codigo, string fase, string botao)
		{
			// The spinner covers the request, and the empty catch makes sure it is hidden again
			// even if GetAsync throws.
			activ.IsRunning = true;
			ActivityIndicatorLayout.IsVisible = true;
			try
			{
				await GetAsync("Fase", botao, "https://api.notasescolares.example/NotasAPI/Aluno/NotasParciais?token=" + token + "&escola=" + colegio + "&etapa=" + etapa + "&curso=" + curso + "&codigo=" + codigo + "&fase=" + fase + "");

			}
			catch { }
			activ.IsRunning = false;
			ActivityIndicatorLayout.IsVisible = false;
		}

		//FASES SEM PARAMETRO
		public async void fasesbt(string token, string colegio, string etapa, string curso, string codigo, string botao)
		{
			// Same spinner handling as fases, but always asks for phase 1 and lets the "fasebt"
			// branch pick the phase whose label equals botao.
			activ.IsRunning = true;
			ActivityIndicatorLayout.IsVisible = true;

			try
			{
				await GetAsync("fasebt", botao, "https://api.notasescolares.example/NotasAPI/Aluno/NotasParciais?token=" + token + "&escola=" + colegio + "&etapa=" + etapa + "&curso=" + curso + "&codigo=" + codigo + "&fase=1");
			}
			catch { }

			activ.IsRunning = false;
			ActivityIndicatorLayout.IsVisible = false;
		}

		//PARA cada item dos botões da tela de 30, 2ª fase, 3ª fase...
		private void Botoes_Clicked(object sender, EventArgs e)
		{
			// The button's CommandParameter is the phase code and its Text is the label shown on
			// btPrincipal.
			var CommandBt = ((Button)sender).CommandParameter;
			var TextBt = ((Button)sender).Text;
			Application.Current.Properties["Fase"] = CommandBt;
			fases(Application.Current.Properties["Token"].ToString(), Application.Current.Properties["Escola"].ToString(), Application.Current.Properties["Etapa"].ToString(), Application.Current.Properties["Curso"].ToString(), Application.Current.Properties["Codigo"].ToString(), CommandBt.ToString(),"0");
			btPrincipal.Text = TextBt.ToString();
			// Hides the phase button row once a phase is picked; the grades reload asynchronously
			// behind it.
			layoutBotoes.IsVisible = false;

		}

	}

    /// <summary>
    /// List cell that lays out the subject name and its grade side by side, from whatever object is
    /// bound.
    /// </summary>
    public class notasParciaisLayout : ViewCell
    {
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            //a celula solta da lista fica sem dados
            if (BindingContext == null) return;

            // dynamic lets the cell read Descricao and Notas without a cast; an item missing
            // either property throws at runtime here.
            dynamic disciplina = BindingContext;

            // The whole View is rebuilt on each binding change rather than bound, so a recycled
            // cell shows the new item's values.
            View = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(5, 10, 5, 10),
                Children =
                {
                    new Label { Text = disciplina.Descricao, TextColor = Color.Gray, HorizontalOptions = LayoutOptions.StartAndExpand },
                    new Label { Text = disciplina.Notas, TextColor = Color.Gray, FontAttributes = FontAttributes.Bold }
                }
            };
        }
    }
}
