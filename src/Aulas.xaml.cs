/*
 * Builds the page shown after login. It fetches the students of the stored school from a web API
 * using the session token, lists them in the flyout menu with a logout icon, and shows the chosen
 * student's name in the footer. The constructor reads shared values from
 * Application.Current.Properties and starts alunos, which awaits GetAsync. GetAsync parses the
 * JSON array into NomeAlunoAulas rows, builds the menu, wires the selection and logout handlers,
 * and sends the user back to Login when the first row marks the token invalid. Two detail-area
 * images open other pages and pass them the same token.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using Plugin.Geolocator;

namespace App1
{
	public partial class Aulas : MasterDetailPage
	{
		//variaveis
		List<NomeAlunoAulas> AlunosListAulas = new List<NomeAlunoAulas>();

		//construtor
		public Aulas (string token)
		{
			// This must run first, because it creates txtRodape, salaVirtualbt and conteudobt,
			// which the lines below use.
			InitializeComponent ();
			//tratamento para que nao tenha a opçao de voltar durante o uso dentro do app
			if (Device.OS == TargetPlatform.Android) {
				// On Android the navigation bar hides its back button, so the user cannot step
				// back to the login page from here.
				NavigationPage.SetHasBackButton (this, false);
			}
			//resgata os dados para mostrar o nome do aluno no rodape.
			object NomeAluno = Xamarin.Forms.Application.Current.Properties ["NomeAluno"];
			// Like NomeAluno above, these keys must already be in Properties when the page is
			// built, because the indexer throws for a missing key.
			object Codigo = Xamarin.Forms.Application.Current.Properties ["Codigo"];
			object Escola = Xamarin.Forms.Application.Current.Properties ["Escola"];
			object Etapa = Xamarin.Forms.Application.Current.Properties ["Etapa"];
			object Turma = Xamarin.Forms.Application.Current.Properties ["Turma"];
			//Chamada do metodo alunos.
			alunos (token,Escola.ToString());
			// alunos is async void and is not awaited, so the footer text is set and the taps are
			// wired before the student list arrives; the menu fills in later.
			txtRodape.Text = NomeAluno.ToString();
			//açao de clique para chamar a pagina da sala virtual
			var btSalaVirtual = new TapGestureRecognizer();
			// Each tap shrinks the image to half size and restores it, 100 ms each way; the awaits
			// make the page push happen only after the animation ends.
			btSalaVirtual.Tapped +=async (sender, e) => {

				await this.salaVirtualbt.ScaleTo (0.5, 100);
				await this.salaVirtualbt.ScaleTo (1, 100);
				await Navigation.PushAsync (new SalaVirtual(token));
			};
			salaVirtualbt.GestureRecognizers.Add (btSalaVirtual);
			// Same pattern as the virtual-room image, but it opens pgConteudo.
			var btconteudo = new TapGestureRecognizer();
			btconteudo.Tapped +=async (sender, e) => {

				await this.conteudobt.ScaleTo (0.5, 100);
				await this.conteudobt.ScaleTo (1, 100);
				await Navigation.PushAsync (new pgConteudo(token));
			};
			conteudobt.GestureRecognizers.Add (btconteudo); 
		}

		//Classe que vai ser preenchida com os parametros retornados
		public class NomeAlunoAulas
		{
			public NomeAlunoAulas (string name, string codigo, string image,string etapa,string curso,string turma,string nomeCurso,string nomeTurma)
			{
				this.Name = name;
				this.Codigo = codigo;
				this.Image = image;
				this.Etapa = etapa;
				this.Curso = curso;
				this.Turma = turma;
				this.NomeCurso = nomeCurso;
				this.NomeTurma = nomeTurma;
			}

			/// <summary>
			/// The list cells bind to Name, Codigo and Image by property name, so renaming these
			/// properties breaks the bindings without any compile error.
			/// </summary>
			public string Name { get; private set; }
			public string Codigo {  get; private set; }
			public string Image {  get; private set; }
			public string Etapa {  get; private set; }
			public string Curso {  get; private set; }
			public string Turma {  get; private set; }
			public string NomeCurso {  get; private set; }
			public string NomeTurma {  get; private set; }

		}

		//metodo que vai pegar os parametros da url e armazenar na lista
		public async void alunos (string token, string escola)
		{
			// GetAsync is awaited inside this try, so a failed request or an unparseable body
			// shows the alert instead of crashing. As an async void method, nothing escapes to the
			// constructor.
			try{
				await GetAsync ("aluno","https://api.escola.example/EscolaAPI/Aluno/Lista/json?token="+token+"&escola="+escola+"" ?? "");
			}catch{
				DisplayAlert ("Erro", "Opps aconteceu um erro inesperado, tente novamente !", "OK");
			}
		}

		//metodo que retorna os parametros da url
		public async Task<List<string>> GetAsync(string tipo, string endereco)
		{
			//recebe o parametro passado
			var BuscaUrl = string.Format (endereco);

			//Cria um Cliente HTTP
			using System.Net.Http.HttpClient client = new System.Net.Http.HttpClient ();

			// The body read below goes to JArray.Parse, which throws unless the text is a JSON
			// array; that exception reaches the catch in alunos.
			client.DefaultRequestHeaders.Add ("User-Agent", "Other");
		
		
			//é aqui que acontece a requisiçao a url passada
			var response = await client.GetAsync (BuscaUrl);
			//armazena o resultado em uma variavel geral
			var jsonAsString = await response.Content.ReadAsStringAsync ();

			//joga uma variavel no json e recebe o resultado do jsonAsString
			var json = JArray.Parse(jsonAsString);
			//cria uma nova lista para receber os parametros futuramente
			var list = new List<string> ();

			//recebe no formato necessario para pegar o nome, codigo, endereço da imagem e etapa
			foreach (var val in json) {
				//percorre o json e pega os parametros, armazenando os mesmos nas variaveis
				var name = val.Value<string>("nome");
				// Value<string> returns null for a missing key, so a row without a field still
				// becomes an entry, with that property null.
				var codigo = val.Value<string>("codigo");
				// For encryptURL "abc" the photo address ends in "appFoto?encryptURL=abc"; a
				// missing key leaves it ending in "encryptURL=".
				var image = "http://api.escola.example/EscolaAPI/AlunoFoto/appFoto?" + "encryptURL=" + val.Value<string>("encryptURL") + "";
				var etapa = val.Value<string>("etapa");
				var curso = val.Value<string>("curso");
				var turma = val.Value<string>("turma");
				var nomeCurso = val.Value<string>("nomeCurso");
				var nomeTurma = val.Value<string>("nomeTurma");

				//adiciona os parametros na classe NomeAlunoAulas
				this.AlunosListAulas.Add(new NomeAlunoAulas(name,codigo,image,etapa,curso,turma,nomeCurso,nomeTurma));
			}

			//cria um novo template para receber a foto, o nome e o código do aluno
			DataTemplate template;
			// ImageCell derives from TextCell, so the TextCell properties set here apply to it.
			// Each row shows Name over Codigo in white, with the photo loaded from Image.
			template = new DataTemplate (typeof (ImageCell));
			template.SetBinding (TextCell.TextProperty, "Name");
			template.SetBinding (TextCell.DetailProperty, "Codigo");
			template.SetValue (TextCell.TextColorProperty, Xamarin.Forms.Color.White);
			template.SetValue (TextCell.DetailColorProperty, Xamarin.Forms.Color.White);
			template.SetBinding (ImageCell.ImageSourceProperty, "Image");

			//joga dentro da ListView os parametros do template, o fundo da tela que vai ter a lista e recebe a lista como parametro
			var ListaMenu = new ListView
			{
				ItemsSource = this.AlunosListAulas,
				ItemTemplate = template,
				BackgroundColor = Color.FromHex ("#A56501")
			};

			//cria menu inferior com a imagem de saida
			var ImgSair = new Image
			{
				Source = "sair",
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				HeightRequest = 15
			};

			// EndAndExpand pushes this bar to the bottom of the menu, below the student list.
			var StackLayoutMenu = new StackLayout
			{
				Spacing = 50,
				Padding = new Thickness(10,10,10,10),
				VerticalOptions = LayoutOptions.EndAndExpand,
				Orientation = StackOrientation.Horizontal,
				BackgroundColor = Color.FromHex ("#A56501"),
				Children = {
					ImgSair
				}
			};

			//Chama o metodo que joga os parametros da classe para a tela criada anteriormente
			Menu.Children.Add(ListaMenu);
			// Each call appends to Menu and to AlunosListAulas without clearing them; the
			// constructor calls it once per page.
			Menu.Children.Add(StackLayoutMenu);

			//Açao de sair do app
			var gestureSair = new TapGestureRecognizer();
			// On logout, the handler clears every shared property and stops location listening. It
			// then inserts Login before the current root and pops to root, so Login becomes the
			// only page and back cannot return here.
			gestureSair.Tapped +=async (sender, e) => {
				//Remove todas as propriedades ligadas ao usuario
				Application.Current.Properties.Clear();
				//Paro a geoLocalização.
				CrossGeolocator.Current.StopListeningAsync();
				try{
					//volta para a tela de login para acessar o app novamente
					Navigation.InsertPageBefore(new Login("0"), Navigation.NavigationStack.First());
					//fecha a tela e abre uma nova. para evitar que volte
					await Navigation.PopToRootAsync(true);
				}catch{

				}
			};
			ImgSair.GestureRecognizers.Add (gestureSair);

			//Joga os parametros no NomeAluno da tela e a imagem na foto da tela
			ListaMenu.ItemSelected+=async (sender, e) => {
				//verifica se nao é null.
				if (e.SelectedItem != null) {
					//transforma e joga na classe que é esperado
					NomeAlunoAulas selecteditem = e.SelectedItem as NomeAlunoAulas;
					//pega o valor do item selecionado e joga dentro das propriedades ligadas ao usuario
					Application.Current.Properties ["NomeAluno"] = selecteditem.Name;
					// The chosen student overwrites these keys in the same shared store the
					// constructor reads. The handler then closes the flyout and updates the
					// footer.
					Application.Current.Properties ["Codigo"] = selecteditem.Codigo;
					Application.Current.Properties ["Curso"] = selecteditem.Curso;
					Application.Current.Properties ["Etapa"] = selecteditem.Etapa;
					Application.Current.Properties ["Turma"] = selecteditem.Turma;
					Application.Current.Properties ["Foto"] = selecteditem.Image;
					Application.Current.Properties ["NomeCurso"] = selecteditem.NomeCurso;
					Application.Current.Properties ["NomeTurma"] = selecteditem.NomeTurma;

					//dispara o OnAppearing da pagina
					base.OnAppearing();
					//fecha o menu após a seleção.
					this.IsPresented=false;
					//adiciona o nome do aluno no rodape
					this.txtRodape.Text = selecteditem.Name;
				}
			};
			//verifica se o token é valido. se o retorno for false é recolocado o search page e zerado o token no sistema. um alerta aparece quando isso acontece.
			if (json.Count > 0 && json [0].Value<string> ("tokenValido") == "False") {
				
				// With a null accept button, "OK" is the cancel button, so tapping it returns
				// false. That makes !action true and runs the session reset below.
				var action = await this.DisplayAlert("O Token é inválido", "Reiniciar Sessão",null, "OK");
				
				// Only the first row's tokenValido is checked, and only an exact "False" counts.
				// The check runs after the menu has already been built from the response.
				if (!action) {
					//Remove todas as propriedades ligadas ao usuario
					Application.Current.Properties.Clear();
					//volta para a tela de login para acessar o app novamente
					Navigation.InsertPageBefore(new Login("0"), Navigation.NavigationStack.First());
					//fecha a tela e abre uma nova. para evitar que volte
					Navigation.PopToRootAsync(true);
				}
			}
			//retorna a lista
			return list;
		}


	}

}
