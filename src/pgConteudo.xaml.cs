/*
 * Shows a student's lesson content in a master-detail page: the menu side lists the school's
 * students plus a logout image, and the detail side lists lesson entries for the current student.
 * The constructor reads the session values from Application.Current.Properties and, when online,
 * starts both downloads. GetAsync fetches a JSON array and branches on tipo to build either the
 * student menu or the content list. Picking a student overwrites the session values and reruns
 * cont, which refills the shared conteudoListConteudo. ConteudoLayout draws each content row from
 * its Title and Description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using Plugin.Geolocator;

namespace App1
{
	public partial class pgConteudo : MasterDetailPage
	{
		/// <summary>
		/// One student entry of the menu list: Name, Codigo and Image feed the menu template
		/// bindings, and all fields are copied into the session properties when the entry is
		/// selected.
		/// </summary>
		public class NomeAlunoConteudo
		{
			public NomeAlunoConteudo(string name, string codigo, string image, string etapa, string curso, string turma, string nomeCurso, string nomeTurma)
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
		/// One row of the content list: Title and Description feed ConteudoLayout, while Conteudo
		/// and ContPage are handed to ConteudoPage when the row is tapped.
		/// </summary>
		public class conteudoList
		{
			public conteudoList(string title, string description, string conteudo, string contPage)
			{
				Title = title;
				Description = description;
				Conteudo = conteudo;
				ContPage = contPage;
			}
			public string Title { get; private set; }
			public string Description { get; private set; }
			public string Conteudo { get; private set; }
			public string ContPage { get; private set; }


		}

		/// <summary>
		/// Filled by the "aluno" branch of GetAsync and used directly as the menu ItemsSource; it
		/// is never cleared, so each "aluno" response appends to it.
		/// </summary>
		List<NomeAlunoConteudo> AlunosListConteudo = new List<NomeAlunoConteudo>();
		/// <summary>
		/// Shared by every cont run: cleared at the start of each "conteudo" response and then
		/// assigned again as the list ItemsSource.
		/// </summary>
		List<conteudoList> conteudoListConteudo = new List<conteudoList>();
		//a lista de conteudo ganha o evento de selecao uma vez so, na primeira carga
		bool listaLigada;



		/// <summary>
		/// The five session keys read here must already be stored before the page is created.
		/// alunos and cont are async void and not awaited, so both requests run at the same time
		/// and the constructor returns before either finishes.
		/// </summary>
		public pgConteudo(string token)
		{
			InitializeComponent();

			if (Device.OS == TargetPlatform.Android)
				NavigationPage.SetHasBackButton(this, false);
			string nome = Application.Current.Properties["NomeAluno"].ToString();
			string codigo = Application.Current.Properties["Codigo"].ToString();
			string escola = Application.Current.Properties["Escola"].ToString();
			string etapa = Application.Current.Properties["Etapa"].ToString();
			string turma = Application.Current.Properties["Turma"].ToString();

			if (Plugin.Connectivity.CrossConnectivity.Current.IsConnected)
			{
				alunos(token, escola);
				cont(token, escola, etapa, turma, codigo);
				
			}
			else 
			{
				// Offline, neither list is loaded; only the footer name is set.
				DisplayAlert("Erro", "Verifique sua Conexão com a internet", "OK");
				
			}
			txtRodape.Text = nome;
		
		}

		

		public async void alunos (string token , string escola)
		{
			await GetAsync("aluno", "https://api.portalescolar.example/EscolaAPI/Aluno/Lista/json?token="+token+"&escola="+escola+"");
		}

		public async void cont(string token, string escola, string etapa, string turma, string codigo)
		{
			// The busy indicator covers only the content request, not the student request.
			activ.IsRunning = true;
			ActivityIndicatorLayout.IsVisible = true;
			// Asks for at most 50 lessons, and only the first page of them.
			await GetAsync("conteudo", "https://api.portalescolar.example/EscolaAPI/Aluno/Aulas/json?token=" + token + "&escola=" + escola + "&etapa=" + etapa + "&turma=" + turma + "&codigo=" + codigo + "&qtde=50&pagina=1");
			activ.IsRunning = false;
			ActivityIndicatorLayout.IsVisible = false;
		}

		/// <summary>
		/// tipo "aluno" builds the menu and "conteudo" fills the content list; any other value
		/// parses the response and builds nothing. listreturn is always returned empty. Any
		/// exception, from the network, from a body that is not a JSON array, or from a Substring
		/// below, shows a generic alert and pops to the root page.
		/// </summary>
		public async Task<List<string>> GetAsync(string tipo, string endereco)
		{
			List<string> listreturn = new List<string>();

			try
			{
				var url = string.Format(endereco);

				// A new HttpClient is made for each call and disposed when the method leaves.
				using var client = new HttpClient();

				client.DefaultRequestHeaders.Add("User-Agent", "Other");
				var response = await client.GetAsync(url);
				var resultado = await response.Content.ReadAsStringAsync();

				JArray o = JArray.Parse(resultado);



				if (tipo == "aluno")
				{

					foreach (var item in o)
					{
						string name = item.Value<string>("nome");
						string codigo = item.Value<string>("codigo");
						// The photo URL is the photo endpoint with the item's encryptURL appended.
						string image = "http://api.portalescolar.example/EscolaAPI/AlunoFoto/appFoto?encryptURL=" + item.Value<string>("encryptURL");
						string etapa = item.Value<string>("etapa");
						string curso = item.Value<string>("curso");
						string turma = item.Value<string>("turma");
						string nomeCurso = item.Value<string>("nomeCurso");
						string nomeTurma = item.Value<string>("nomeTurma");
						AlunosListConteudo.Add(new NomeAlunoConteudo(name, codigo, image, etapa, curso, turma, nomeCurso, nomeTurma));
					}

					// ImageCell derives from TextCell, so the TextCell text and color properties
					// apply to this template.
					DataTemplate TemplateAluno = new DataTemplate(typeof(ImageCell));
					TemplateAluno.SetBinding(TextCell.TextProperty, "Name");
					TemplateAluno.SetBinding(TextCell.DetailProperty, "Codigo");
					TemplateAluno.SetValue(TextCell.TextColorProperty, Color.White);
					TemplateAluno.SetValue(TextCell.DetailColorProperty, Color.White);
					TemplateAluno.SetBinding(ImageCell.ImageSourceProperty, "Image");


					ListView listaAlunos = new ListView
					{
						ItemsSource = AlunosListConteudo,
						ItemTemplate = TemplateAluno,
						BackgroundColor = Color.FromHex("#A56501"),
					};

					Image sair = new Image()
					{
						Source = "sair",
						HorizontalOptions = LayoutOptions.CenterAndExpand,
						HeightRequest = 15
					};



					StackLayout stckMenu = new StackLayout()
					{


						Padding = new Thickness(10, 10, 10, 10),
						VerticalOptions = LayoutOptions.EndAndExpand,
						Orientation = StackOrientation.Horizontal,
						BackgroundColor = Color.FromHex("#A56501"),
						Spacing = 50

					};
					stckMenu.Children.Add(sair);


					// Every "aluno" response adds another student list and logout bar to Menu; the
					// constructor requests it once.
					Menu.Children.Add(listaAlunos);
					Menu.Children.Add(stckMenu);


					var tapOptionsSair = new TapGestureRecognizer();
					// Logout clears and saves the session, stops geolocation while ignoring any
					// failure, then puts a Login page under the whole stack and pops to it so it
					// is left as the root.
					tapOptionsSair.Tapped += async (sender, e) =>
					{

						Application.Current.Properties.Clear();
						await Application.Current.SavePropertiesAsync();

						try
						{
							await CrossGeolocator.Current.StopListeningAsync();
						}
						catch { }
						Navigation.InsertPageBefore(new Login("0"), Navigation.NavigationStack.First());
						await Navigation.PopToRootAsync(animated: true);

					};

					sair.GestureRecognizers.Add(tapOptionsSair);




					// Selecting a student switches the session to that student, reloads content
					// through cont, and closes the menu.
					listaAlunos.ItemSelected += async (sender, e) =>
					{


						if (e.SelectedItem != null)
						{
							var nomealunoconteudo = e.SelectedItem as NomeAlunoConteudo;

							Application.Current.Properties["NomeAluno"] = nomealunoconteudo.Name;
							Application.Current.Properties["Codigo"] = nomealunoconteudo.Codigo;
							Application.Current.Properties["Foto"] = nomealunoconteudo.Image;
							Application.Current.Properties["Turma"] = nomealunoconteudo.Turma;
							Application.Current.Properties["Curso"] = nomealunoconteudo.Curso;
							Application.Current.Properties["Etapa"] = nomealunoconteudo.Etapa;
							Application.Current.Properties["NomeCurso"] = nomealunoconteudo.NomeCurso;
							Application.Current.Properties["NomeTurma"] = nomealunoconteudo.NomeTurma;

							// Token and Escola still come from the session, so those keys must be
							// stored; the other values come from the chosen entry.
							cont(Application.Current.Properties["Token"].ToString(), Application.Current.Properties["Escola"].ToString(), nomealunoconteudo.Etapa.ToString(), nomealunoconteudo.Turma.ToString(), nomealunoconteudo.Codigo.ToString());



							base.OnAppearing();




							this.IsPresented = false;
							// Setting SelectedItem back to null lets the same student be chosen
							// again; the null event this raises is ignored by the check above.
							txtRodape.Text = nomealunoconteudo.Name;
							((ListView)sender).SelectedItem = null;
						}
					};

					// The server marks an invalid token in tokenValido of the first element,
					// compared as the string "False". With a null accept button and "OK" as
					// cancel, DisplayAlert returns false when OK is tapped, which clears the
					// session and returns to Login.
					if (o.Count > 0 && o[0].Value<string>("tokenValido") == "False")
					{
						bool reiniciar = await DisplayAlert("O Token é inválido", "Reiniciar Sessão", null, "OK");
						if (reiniciar == false)
						{
							Application.Current.Properties.Clear();
							Navigation.InsertPageBefore(new Login("0"), Navigation.NavigationStack.First());
							await Navigation.PopToRootAsync(animated: true);
						}



					}

				}
				else
				{
					if (tipo == "conteudo")
					{
					conteudoListConteudo.Clear();
					


					foreach (var item in o)
						{
							string data = item.Value<string>("data");
							string disciplina = item.Value<string>("disciplina");
							string tarefa = item.Value<string>("tarefa");
							string conteudoString = item.Value <string>("conteudo");
							// Preview rule: text over 40 characters has "\r\n" and "<BR>" turned
							// into spaces and, if still over 40, is cut to 40 plus "...". A
							// 55-character text with one "\r\n" becomes 54 characters, so it is
							// cut; a 30-character text is only cleaned.
							int tamString = 0;
							if (conteudoString != null)
							{
								tamString = item.Value<string>("conteudo").Length;
							}
							string conteudoDesc = "";
							if (tamString > 40)
							{
								conteudoDesc = item.Value<string>("conteudo").ToString().Replace("\r\n", " ").Replace("<BR>"," ");
								tamString = conteudoDesc.Length;
								if (tamString > 40)
								{
									conteudoDesc = conteudoDesc.Substring(0, 40) + "...";
								}
								
							}
							else if(conteudoString != null)
							{
								conteudoDesc = item.Value<string>("conteudo").ToString().Replace("\r\n", " ").Replace("<BR>", " ");
							}



							// Items without data are skipped. Title keeps the first five
							// characters of data plus " - " and disciplina, so a shorter data
							// value throws into the catch; ContPage turns "<BR>" into line breaks.
							if (data != "" && data != null)
						{
							conteudoListConteudo.Add(new conteudoList(data.Substring(0, 5) + " - " + disciplina, conteudoDesc, tarefa, (conteudoString ?? "").Replace("<BR>", "\r\n")));
							}
							
						}
					if (conteudoListConteudo.Count == 0)
					{
						// The placeholder row has an empty Title, which the selection handler
						// below checks so it never opens a page.
						conteudoListConteudo.Add(new conteudoList("", "Nenhum conteúdo encontrado", "", ""));
					}
					


					


					list.ItemsSource = conteudoListConteudo;
					list.HasUnevenRows = true;
					list.ItemTemplate = new DataTemplate(typeof(ConteudoLayout));

							// cont runs again on every student change, so this guard keeps a
							// single tap from pushing several content pages.
							if (!listaLigada)
								list.ItemSelected += async (sender, e) =>
								{


									if (e.SelectedItem != null)
									{
										var desc = e.SelectedItem as conteudoList;

										if (e.SelectedItem != null)
										{
											if (desc.Title != "")
											{
												// ConteudoPage receives the title, the line-broken
												// text and the tarefa value.
												await Navigation.PushAsync(new ConteudoPage(desc.Title, desc.ContPage, desc.Conteudo));
											}
										}
										((ListView)sender).SelectedItem = null;
									}

								};
							listaLigada = true;

							// Only on WinPhone is the token check repeated for the content
							// response; tapping OK clears the session and removes the top page of
							// the stack.
							if (Device.OS == TargetPlatform.WinPhone)
							{
								if (o.Count > 0 && o[0].Value<string>("tokenValido") == "False")
								{
									bool reiniciar = await DisplayAlert("O Token é inválido", "Reiniciar Sessão", null, "OK");
									if (reiniciar == false)
									{
										Application.Current.Properties.Clear();
										int p = Navigation.NavigationStack.Count();
										Navigation.RemovePage(Navigation.NavigationStack[p - 1]);
									}



								}
							}
						}


					}
			}
				catch
				{
					
					await DisplayAlert("Erro", "Opps aconteceu um erro inesperado, tente novamente !", "OK");
				await Navigation.PopToRootAsync();
				
			}
			return listreturn;

			



		}

	}

	public class ConteudoLayout : ViewCell
	{
		/// <summary>
		/// Rebuilds the whole cell view whenever its item changes; BindingContext is read as
		/// dynamic, so any item exposing Title and Description can be drawn.
		/// </summary>
		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();

			//a celula solta da lista fica sem dados
			if (BindingContext == null) return;

			dynamic conteudo = BindingContext;

			View = new StackLayout
			{
				Spacing = 0,
				Padding = new Thickness(5, 10, 5, 10),
				Children =
				{
					new Label { Text = conteudo.Title, TextColor = Color.Gray, FontAttributes = FontAttributes.Bold },
					new Label { Text = conteudo.Description, TextColor = Color.Gray }
				}
			};
		}
	}
}
