/*
 * Chat page where a student exchanges messages with one teacher for one subject. The constructor
 * fills the header, stores session values in Application.Current.Properties, loads the newest
 * messages and starts a three-second poll. CarregarLista fetches one page of messages as JSON and
 * draws each one, through carregarMensagens on full loads or carregarYou for unseen messages from
 * the other side. Unread ids gather in ListaLido, which GravarLido sends back. carregarMy draws an
 * outgoing bubble at once, posts it, then polls Lido until a read time arrives. Shared state
 * includes index, ListaLido, barra and the Properties keys "retorno", "fimScroll" and "Codigo"+id.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Connectivity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace App1
{
	public partial class Conect : ContentPage
	{
		/// <summary>
		/// Holds one entry for each message drawn by a full load (nova "0"). Entries are only ever
		/// added. At the end of CarregarLista, a count of zero switches on the no-messages text.
		/// </summary>
		List<ConectList> ListConect = new List<ConectList>();

		/// <summary>
		/// Page-wide flag: carregarMensagens adds the unread-messages divider only while this is 0,
		/// so the divider appears at most once for the life of the page. CarregarLista declares its
		/// own local cont that hides this field.
		/// </summary>
		int cont = 0;
		/// <summary>
		/// Ids already drawn by polling. CarregarLista checks this list so that each polled message
		/// is added to LayChat only once.
		/// </summary>
		List<String> ListaMsgNovas = new List<string>();
		/// <summary>
		/// Position in MsgAnterior where the next older-page bubble is inserted. It is reset to 0
		/// when a response arrives and raised once per message, so a page keeps server order at the
		/// top. Example: a page of 3 messages is inserted at 0, 1 and 2, and the marker label then
		/// goes in at 3.
		/// </summary>
		int index = 0;
		/// <summary>
		/// Number of polled messages received since the user last scrolled near the bottom. It is
		/// shown in txtnotMenssagem and cleared by OnScrolled.
		/// </summary>
		int contMsgNova = 0;
		/// <summary>
		/// carregarYou sets this to 1 and clears it again at its end. OnScrolled clears it when the
		/// view is away from the bottom, and on iOS re-scrolls to the end only while it is 1.
		/// </summary>
		int barra= 0;
		bool visivel = false;
		/// <summary>
		/// Unread message ids, each followed by a comma, for example "12,15,". The trailing comma
		/// is removed before GravarLido sends the list as "12,15".
		/// </summary>
		string ListaLido = "";
		string retorno = "";
		/// <summary>
		/// Empty view added below the chat while the reply box has the focus (not on iOS), and taken
		/// off again by Handle_Completed.
		/// </summary>
		ScrollView scrollResposta;

		/// <summary>
		/// indResposta controls whether the reply box is shown. Every parameter is captured by the
		/// handlers and the timer below and passed on to each later load or send.
		/// </summary>
		public Conect (string nomeAluno, string codigo, string foto, string curso, string token, string nomeProf, string sexoProf, string escola, string turma, string codDis, string subDis, int idProfessor, int idUsuario, string disciplina_nome, string indResposta)
		{
			InitializeComponent ();

			//Esconde a barra de navegação fora do iOS
			if (Xamarin.Forms.Device.OS != Xamarin.Forms.TargetPlatform.iOS) {
				NavigationPage.SetHasNavigationBar (this, false);
			}

			// This local scroll hides the page's own scroll field, which posicao and the other
			// methods use. This one is only the empty spacer view.
			ScrollView scroll = new ScrollView ();
			scroll.Orientation = ScrollOrientation.Vertical;
			scrollResposta = scroll;

			//Preenche o nome e o código do aluno que vai para tela
			txtNome.Text = nomeAluno;
			txtCurso.Text = codigo;
			imgFoto.Source = foto;

			//Preenche o crach do professor com informações
			txtNomeProf.Text = nomeProf;
			txtNomeDisc.Text = disciplina_nome;

			//Preenche a imagem do professor
			imgSexo.Source = sexoProf;

			//Ativa a "animação"
			ActivityIndicatorLayout.IsVisible = true;
			activ.IsRunning = true;

			// Stored so that OnScrolled and carregarYou, which do not receive the session
			// parameters, can still call GravarLido. "fimScroll" starts as the last known vertical
			// offset, 0.
			Application.Current.Properties["CodDis"] = codDis;
			Application.Current.Properties["SubDis"] = subDis;
			Application.Current.Properties["Escola"] = escola;
			Application.Current.Properties["Codigo"] = codigo;
			Application.Current.Properties["Token"] = token;
			Application.Current.Properties["Turma"] = turma;
			Application.Current.Properties ["fimScroll"] = 0 ;

			texto.Keyboard = Keyboard.Create(KeyboardFlags.All);

			// Runs when the reply box gets focus. On iOS it lifts LayoutResposta by an amount
			// chosen from the device height. On other platforms it adds the spacer view below the
			// content. Handle_Completed undoes either change.
			texto.Focused+= (object e,FocusEventArgs s)=>{
				double move =-100;
				if (Device.OS == TargetPlatform.iOS) {
				// Expects Properties["alturaDispositivo"] to hold integer text. Example: 568 gives
				// -280, 667 gives -300 and 736 gives -370.
				int altura = Convert.ToInt32 (Application.Current.Properties["alturaDispositivo"].ToString ());
				if(altura <= 568){
						move=-280;
				}else if(altura > 568 && altura <= 667 ){
						move=-300;
				}else{
						move=-370;
				}
				}
					
				if (Device.OS == TargetPlatform.iOS) {
					LayoutResposta.TranslateTo (0, move, 300);
				}else{
					LayoutResposta.TranslateTo (0, 0, 300);
					LayPrincipal.Children.Add (scroll);
				}

				texto.HeightRequest = 70;
			};

			// Only the exact string "False" makes the page read-only. Any other value, null
			// included, keeps the reply box.
			if (indResposta == "False") {
				texto.IsVisible = false;
				Enviar.IsVisible = false;
				rodape.HeightRequest = 30;
			}

			var tapGestureRecognizer = new TapGestureRecognizer();
			// Loads the older page with tipo "antiga". txtIdMensagem holds the first message id of
			// the last full or older page and serves as the paging anchor. The call is not
			// awaited.
			tapGestureRecognizer.Tapped += (s, e) => {
				CarregarLista(nomeAluno,nomeProf,foto,curso,escola, codigo, token,turma,codDis,subDis,idProfessor,idUsuario,"antiga",txtIdMensagem.Text,"0");
			};
			CarregarAnt.GestureRecognizers.Add(tapGestureRecognizer);

	
			// Initial load: tipo "nova", anchor "0" and nova "0". Messages go into LayChat and
			// unread ones are then marked as read.
			CarregarLista(nomeAluno,nomeProf,foto,curso,escola, codigo, token,turma,codDis,subDis,idProfessor,idUsuario,"nova","0","0");

			var tapEnviar = new TapGestureRecognizer();
			// Send path for a tap gesture. Enviar is disabled until carregarMy re-enables it,
			// which blocks a second send while one is in flight. Only the exact empty string is
			// rejected here.
			tapEnviar.Tapped+= async (s, e) =>{

				if (CrossConnectivity.Current.IsConnected) {
						if (texto.Text != "") {
							Enviar.IsEnabled = false;
							await carregarMy (nomeAluno, nomeProf, foto, curso, escola, codigo, token, turma, codDis, subDis,idUsuario.ToString(),idProfessor.ToString());
						} else {
							await DisplayAlert ("ERRO", "O campo texto não pode ser vazio", "OK");
						}
				}else{
					await DisplayAlert("Erro","Verifique sua Conexão com a internet","OK");
				}

			};
			Enviar.GestureRecognizers.Add(tapEnviar);
			// Send path for the button click. It does the same work as the tap handler but first
			// empties ListaLido.
			Enviar.Clicked += async(sender,e)=>{

				if (CrossConnectivity.Current.IsConnected) {
					ListaLido = "";
					if(texto.Text != ""){
						Enviar.IsEnabled = false;
						await carregarMy (nomeAluno, nomeProf, foto, curso, escola, codigo, token, turma, codDis, subDis,idUsuario.ToString(),idProfessor.ToString());

					}else{
						await DisplayAlert ("ERRO", "O campo texto não pode ser vazio", "OK");
						texto.Text = "";
					}
				}else{
					await DisplayAlert("Erro","Verifique sua Conexão com a internet","OK");
				}

			};


			// Polls every 3 seconds with novas=1. The timer keeps running only while "retorno"
			// exists and is not "False", and while this page is on the navigation stack. If the
			// first response has not stored "retorno" by the first tick, the timer stops there.
			// Exceptions are swallowed so they cannot end the timer by themselves.
			Xamarin.Forms.Device.StartTimer (TimeSpan.FromSeconds (3), () => {
				try{
				// CarregarLista is not awaited. The catch therefore sees only exceptions thrown
				// before its first await, and the checks below read the "retorno" stored by an
				// earlier response.
				CarregarLista(nomeAluno,nomeProf,foto,curso,escola, codigo, token,turma,codDis,subDis,idProfessor,idUsuario,"nova","0","1");
				}catch{

				}

				if (Application.Current.Properties.ContainsKey ("retorno")) {
					if (Application.Current.Properties ["retorno"].ToString () == "False") {
						return false;
					}else{
						return Navigation.NavigationStack.Contains(this);
					}
				}else{
					return false;
				}
			});
		}

		/// <summary>
		/// Reverses the focus handler: on iOS it slides LayoutResposta back to 0, and elsewhere it
		/// removes the spacer view.
		/// </summary>
		async void Handle_Completed (object sender, EventArgs e)
		{
			if (Device.OS == TargetPlatform.iOS) {
				LayoutResposta.TranslateTo( 0, 0, 300);
			} else {
				LayPrincipal.Children.Remove (scrollResposta);
			}
		}
	
		/// <summary>
		/// Saves the offsets in "fimScroll" and "fimScroll1"; the polling code on iOS restores
		/// "fimScroll". Within 90 units of the bottom, it clears the new-message badge and sends
		/// any pending read receipts. Example: content 2000 high in a 600 view gives 1400 of
		/// scroll, so a ScrollY of 1310 or more counts as the bottom.
		/// </summary>
		private void OnScrolled(object sender, ScrolledEventArgs e) {
			var scroll = sender as ScrollView;
			var scrollableHeight = scroll.ContentSize.Height - scroll.Height;

			Application.Current.Properties ["fimScroll"] = e.ScrollY;
			Application.Current.Properties ["fimScroll1"] = e.ScrollX;


			if (scrollableHeight - 90 <= e.ScrollY) {
				imgNot.IsVisible = false;
				txtnotMenssagem.Text = "0";
				contMsgNova = 0;

				// Measured on the page's scroll field, not on the sender. The re-scroll runs after
				// a one-shot 100 ms timer; returning false stops the timer.
				double scrolling = this.scroll.ContentSize.Height - this.scroll.Height;
					if(Device.OS == TargetPlatform.iOS && barra == 1){
						Device.StartTimer (TimeSpan.FromMilliseconds (100), () => {
							this.scroll.ScrollToAsync (0, scrolling, false);
							return false;
						});
					}


				// Pending ids are sent once and then cleared, so a later scroll does not send them
				// again.
				if (ListaLido != "") {
					ListaLido = ListaLido.Remove (ListaLido.Length - 1);
					GravarLido(Application.Current.Properties ["Escola"].ToString (),Application.Current.Properties ["Codigo"].ToString (),Application.Current.Properties ["Token"].ToString (),Application.Current.Properties ["Turma"].ToString () ,Application.Current.Properties ["CodDis"].ToString () ,Application.Current.Properties ["SubDis"].ToString () ,ListaLido);
					ListaLido = "";
				}
			} else {
				barra=0;
			}
		}

		/// <summary>
		/// Fetches one page. tipo is "nova" (append to LayChat) or "antiga" (insert into
		/// MsgAnterior). nova is "0" for a full load and "1" for a poll, which only adds unseen
		/// messages from the other side. IdMensagem is the paging anchor. The returned list is
		/// always empty.
		/// </summary>
		public async Task<List<string>> CarregarLista(string nomeAluno,string nomeProf,string foto,string curso,string escola, string codigo, string token,string turma,string codDis,string subDis,int idProfessor, int idUsuario, string tipo,string IdMensagem,string nova)
		{
			var _items = new List<string>();
			int falha = 0;

			// ListaLido is rebuilt from this response alone.
			ListaLido="";
			string de_idUsuario = "";

			try{
			// The format string has no placeholders, so string.Format returns the concatenated URL
			// unchanged.
			string url = string.Format(("https://api.school-portal.example/PortalAPI/Mensagens/listarMensagens/json?token="+token+"&escola="+escola+"&turma="+turma+"&codigo="+codigo+"&coddis="+codDis+"&subdis="+subDis+"&pagina=0&idMensagemPag="+IdMensagem+"&novas="+nova),"");
			index=0;
			using var httpClient = new HttpClient();
			httpClient.DefaultRequestHeaders.Add("User-Agent", "Other");
			var response = await httpClient.GetAsync(url);
			response.EnsureSuccessStatusCode();
			string data = await response.Content.ReadAsStringAsync();

				// The body is one JSON object. Wrapping it in brackets turns it into a one-element
				// array, so the outer loop runs once over an object that holds "resultado" and
				// "lista".
				JArray o = JArray.Parse("[" + data + "]");
				foreach (JToken item in o) {
					var json = item;

					var resultado = json["resultado"];
					// Stored here for the constructor's timer and for the token check after the
					// loop.
					Application.Current.Properties["retorno"] = resultado.Value<string>("retorno");
					if(Application.Current.Properties["retorno"].ToString () != "False"){
						int cont = 0;
					foreach (JToken item1 in json["lista"]){

							// Full loads and older pages record the first item's id as the next
							// anchor. An existeAnterior of "False" hides the load-older control.
							// Polls skip this step so the anchor stays where it is.
							if(cont == 0 && nova != "1"){
							txtIdMensagem.Text = item1.Value<string>("idMensagem");
							txtIdMensagem2.Text = item1.Value<string>("existeAnterior");

							
							if(item1.Value<string>("existeAnterior")== "False"){
								CarregarAnt.IsVisible = false;
							}
						}

					string idMensagem = item1.Value<string>("idMensagem");
					string etapa = item1.Value<string>("etapa");
					string professor_nome = item1.Value<string>("professor_nome");
					string dataHora = item1.Value<string>("dataHora");
						de_idUsuario = item1.Value<string>("de_idUsuario");
					string de_nome = item1.Value<string>("de_nome");
					string para_idUsuario = item1.Value<string>("para_idUsuario");
					string para_nome = item1.Value<string>("para_nome");
					string mensagem = item1.Value<string>("mensagem");
					string lido = item1.Value<string>("lido");
					string lidoPor_nome = item1.Value<string>("lidoPor_nome");
						if(idMensagem == ""){
							CarregarAnt.IsVisible = false;
						}

						// An empty "lido" means unread. The id is added with its trailing comma.
						if(lido == ""){
							ListaLido=ListaLido+idMensagem+",";
						}

						if(nova=="0"){
							ListConect.Add (new ConectList (etapa, turma, codDis,professor_nome, dataHora, idUsuario.ToString (), de_idUsuario, de_nome, para_idUsuario, para_nome, mensagem, lido, lidoPor_nome));

							carregarMensagens(idMensagem,foto,curso,escola, codigo, token,turma,codDis,subDis,de_idUsuario,nomeAluno,nomeProf, tipo,dataHora,mensagem,idUsuario.ToString(),lido,idProfessor.ToString (),de_nome);
						}else if(nova=="1"){
							// Linear search of ListaMsgNovas for this id.
							int repete=0;

							foreach(var idNova in ListaMsgNovas){
								if(idNova == idMensagem){
									repete=1;
								}
							}

							// Polling draws only messages sent by the other side that have not
							// been drawn yet. Own messages are already shown by carregarMy.
							if(repete == 0 && de_idUsuario != idUsuario.ToString ()){
								

								carregarYou(nomeProf,mensagem,idMensagem,dataHora,de_nome);
								ListaMsgNovas.Add (idMensagem);
								contMsgNova = contMsgNova + 1;
								txtnotMenssagem.Text = contMsgNova.ToString ();
								imgNot.IsVisible = true;

							// On iOS, after a new bubble is added, the view is moved back to the
							// saved "fimScroll" offset 100 ms later.
							if(Xamarin.Forms.Device.OS == Xamarin.Forms.TargetPlatform.iOS){
								var scrollableHeight = scroll.ContentSize.Height - scroll.Height;
								double line = Convert.ToDouble (Application.Current.Properties ["fimScroll"].ToString ());
								Device.StartTimer (TimeSpan.FromMilliseconds (100), () => {
									scroll.ScrollToAsync (0, line, false);
									return false;
								});
							}

							}
						}

						// Counts the messages of this page; used as the insert position and for
						// the marker label below.
						index = index +1;
					cont++;
					}
					}
				}

						// The alert has no accept button and "OK" as cancel. Pressing OK returns
						// false, so the else branch runs: a Login page is inserted beneath this
						// page and this page is popped.
						if (Application.Current.Properties ["retorno"].ToString () == "False") {
							var ans = await DisplayAlert ("O Token é inválido", "Reiniciar Sessão", null, "OK");

							if (ans == true) {

							} else {
								if (Xamarin.Forms.Device.OS == Xamarin.Forms.TargetPlatform.iOS) {
									Navigation.InsertPageBefore(new Login("1"), this);
									await Navigation.PopAsync();
								} else {
									Navigation.InsertPageBefore(new Login("1"), this);
									await Navigation.PopAsync();
								}
							}
						}
						if(txtIdMensagem2.Text == "False"){
							CarregarAnt.IsVisible = false;
						}
						// For older pages, an empty label goes in right after the inserted
						// messages. The view is centered on it 100 ms later, at the boundary
						// between the new page and what was shown before.
						if(tipo=="antiga"){
							var label = new Label ();
							MsgAnterior.Children.Insert(index,label);
							Device.StartTimer (TimeSpan.FromMilliseconds (100), () => {
								
								posicao(label, ScrollToPosition.Center, false);
							
								return false;
							});
						}
						// Sends read receipts after a full load. de_idUsuario holds the sender of
						// the last item in the list, so the receipts are sent only when that last
						// message came from the other side.
						if(nova == "0" && ListaLido != ""){
							if(de_idUsuario != idUsuario.ToString()){
								ListaLido = ListaLido.Remove (ListaLido.Length -1);

								GravarLido(escola, codigo, token,turma, codDis, subDis, ListaLido);
								ListaLido = "";
							}
							}
			}catch{
				// Any HTTP, status or JSON failure lands here. The activity indicator below is
				// hidden in every case.
				falha = 1;
			}

			ActivityIndicatorLayout.IsVisible = false;
			activ.IsRunning = false;



				// The error alert is shown only for full loads and is not awaited, so polling
				// failures are silent. Without a failure, an empty ListConect disables loading
				// older messages.
				if(falha == 1 && nova == "0"){
					DisplayAlert ("Erro", "Opps aconteceu um erro inesperado, tente novamente !", "OK");
				}else if(ListConect.Count == 0){
					txtAnt.Text = "Não existem mensagens";
					CarregarAnt.IsEnabled = false;
				}

			return _items;
		}
		/// <summary>
		/// Draws one message in one of three styles. Own messages are grey and padded on the left,
		/// with a green read time when there is one. Unread messages from the other side are blue,
		/// with a one-time divider on "nova" loads. Read messages from the other side are blue with
		/// a "Recebido em" line. "nova" appends to LayChat; other types insert at index in
		/// MsgAnterior. The ids are compared as strings.
		/// </summary>
		public void carregarMensagens(string codigoMensagem, string foto, string curso, string escola, string codigo, string token, string turma, string codDis, string subDis, string de_idUsuario, string nomeAluno, string nomeProf,string tipo, string data, string mensagem, string idUsuario, string lido, string idProfessor,string de_nome)
		{
			if (de_idUsuario == idUsuario) {

				var lblNome = new Label () { Text = de_nome, FontSize = 9, TextColor=Color.Black};
				var horario = new Label () { Text = "Enviado em "+data,FontSize=9, TextColor=Color.Black, HorizontalOptions = LayoutOptions.End, VerticalOptions=LayoutOptions.Center };
				var lido1 = new Label () { Text = "Lido em " + lido, FontSize = 9, TextColor = Color.Green };

				if(lido == ""){
					lido1.IsVisible = false;
				}
			var horarioLido = new StackLayout(){Orientation=StackOrientation.Vertical,HorizontalOptions=LayoutOptions.End,Spacing=-2, Children = {horario,lido1}};

				var lblMensagem = new Label () { Text = mensagem, TextColor=Color.Black };
				var layText = new StackLayout () {
					HorizontalOptions = LayoutOptions.FillAndExpand,
					Spacing = 5,
					Padding = new Thickness (5, 5, 5, 5),
					Orientation=StackOrientation.Vertical,
					Children = {
						lblNome,
						lblMensagem,
						horarioLido
						}
				};
		
				var frame = new Frame {
					BackgroundColor = Color.FromHex ("#E6E6E6"),
					Content = new StackLayout{Children = {layText}},
					OutlineColor=Color.Black,
					Padding=new Thickness(10,3, 10, 3),
					HasShadow=false,
				};

				var textoChat = new StackLayout () {
					Padding=new Thickness(30,0,0,0),
					Children={frame}
				};


				// Scrolls to the new bubble after a one-shot 100 ms timer.
				if (tipo == "nova") {
					LayChat.Children.Add (textoChat);
					Device.StartTimer (TimeSpan.FromMilliseconds (100), () => {
						posicao(textoChat, ScrollToPosition.End, false);
						return false;
					});
				} else {
					MsgAnterior.Children.Insert (index, textoChat);
				}

				// Sets the same key that carregarMy's read-receipt timer uses, with "" meaning not
				// read yet.
				Application.Current.Properties ["Codigo"+codigoMensagem] = "";
			} else if(lido == ""){
					if (tipo == "nova") {
						var naoLidoLabel = new Label{Text="Mensagens Não Lidas",TextColor = Color.Gray,HorizontalOptions=LayoutOptions.Center};
						var naoLido = new StackLayout{BackgroundColor=Color.FromHex("#E6E6E6"),Children={naoLidoLabel},Padding=new Thickness(10)};
					
						// The divider is placed before the first unread message from the other
						// side, and the view is centered on it 200 ms later.
						if (cont == 0) {
							LayChat.Children.Add (naoLido);
							Device.StartTimer (TimeSpan.FromMilliseconds (200), () => {
								scroll.ScrollToAsync (naoLido, ScrollToPosition.Center, false);
								return false;
							});
							cont++;
						}
					}

				var lblNome1 = new Label () { Text = de_nome, FontSize = 9, TextColor=Color.White};
				var img1 = new Image () { Source="m.png",HeightRequest=10};
				var nome = new StackLayout () {
					Orientation=StackOrientation.Horizontal,
					Children={img1,lblNome1}
				};

				var horario1 = new Label () { Text = "Enviado em "+data,FontSize=9, TextColor=Color.White, HorizontalOptions = LayoutOptions.End };

				var lblMensagem = new Label () { Text = mensagem, TextColor=Color.White };
				var layText = new StackLayout () {
					HorizontalOptions = LayoutOptions.FillAndExpand,
					Spacing = 5,
					Padding = new Thickness (5, 5, 5, 5),
					Orientation=StackOrientation.Vertical,
					Children = {
						nome,
						lblMensagem,
						horario1
					}
				};
				var frame = new Frame {
					BackgroundColor = Color.FromHex ("#355D90"),
					Content = new StackLayout{Children = {layText}},
					OutlineColor=Color.White,
					Padding=new Thickness(10,3, 10, 3),
					HasShadow=false,
				};
				var textoChatyou = new StackLayout () {
					Padding=new Thickness(0,0,30,0),
					Children={frame}
				};

				// Unlike the other two styles, no scroll to the end is scheduled here.
				if (tipo == "nova") {
					LayChat.Children.Add (textoChatyou);
				} else {
					MsgAnterior.Children.Insert (index, textoChatyou);
				}
			} else {
				var lblNome1 = new Label () { Text = de_nome, FontSize = 9, TextColor=Color.White};
				var img1 = new Image () { Source="m.png",HeightRequest=10};
				var nome = new StackLayout () {
					Orientation=StackOrientation.Horizontal,
					Children={img1,lblNome1}
				};

				var horario1 = new Label () { Text = "Enviado em "+data,FontSize=9, TextColor=Color.White, HorizontalOptions = LayoutOptions.End };
				var recebido = new Label () { Text = "Recebido em " + lido, FontSize = 9, TextColor = Color.White };
				var horarioRecebido = new StackLayout(){Orientation=StackOrientation.Vertical,HorizontalOptions=LayoutOptions.End,Spacing=-2, Children = {horario1,recebido}};

				var lblMensagem = new Label () { Text = mensagem, TextColor=Color.White };
				var layText = new StackLayout () {
					HorizontalOptions = LayoutOptions.FillAndExpand,
					Spacing = 5,
					Padding = new Thickness (5, 5, 5, 5),
					Orientation=StackOrientation.Vertical,
					Children = {
						nome,
						lblMensagem,
						horarioRecebido
					}
				};
				var frame = new Frame {
					BackgroundColor = Color.FromHex ("#355D90"),
					Content = new StackLayout{Children = {layText}},
					OutlineColor=Color.White,
					Padding=new Thickness(10,3, 10, 3),
					HasShadow=false,
				};
				var textoChatyou = new StackLayout () {
					Padding=new Thickness(0,0,30,0),
					Children={frame}
				};

				if (tipo == "nova") {
					LayChat.Children.Add (textoChatyou);
					Device.StartTimer (TimeSpan.FromMilliseconds (100), () => {
						posicao(textoChatyou, ScrollToPosition.End, false);
						return false;
					});
				} else {
					MsgAnterior.Children.Insert (index, textoChatyou);
				}
			}
		}

		/// <summary>
		/// Adds an outgoing bubble reading "Enviando" with a spinner before any network call. It
		/// then posts texto.Text, and for each returned item either shows the send time or hides
		/// the bubble on failure. The returned list holds the ids the server sent back.
		/// </summary>
		public async Task<List<string>> carregarMy (string nomeAluno, string nomeProf, string foto, string curso, string escola, string codigo, string token, string turma, string codDis, string subDis,string idUsuario,string idProfessor)
		{

			var _items = new List<string>();

			string codigoMensagem = "";

			// Read from the device clock without zero padding. Example: 3 April at 9:05 shows
			// "Enviado em 3/4 às 9:5".
			var diaAtual = DateTime.Now.Day.ToString ();
			var mesAtual = DateTime.Now.Month.ToString ();
			var horaAtual = DateTime.Now.Hour.ToString ();
			var minutoAtual = DateTime.Now.Minute.ToString ();

			var lblNome = new Label () { Text = "", FontSize = 9, TextColor=Color.Black};
			var data1 = new Label () { Text = "Enviando", FontSize = 9, TextColor = Color.Black, HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center };
			var activEnvio = new ActivityIndicator () { IsRunning = true, Color = Color.Red, HeightRequest = 20, VerticalOptions = LayoutOptions.Center };
			var layData = new StackLayout () { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.End, Spacing = -2, Children = { data1, activEnvio } };
			var txtLido = new Label () { Text = "", TextColor = Color.Green,FontSize=9};
			var horarioLido = new StackLayout () { Orientation = StackOrientation.Vertical, HorizontalOptions = LayoutOptions.End, Spacing = -2, Children = { layData, txtLido } };

			var lblMensagem = new Label () { Text = texto.Text, TextColor=Color.Black };
			var layText = new StackLayout () {
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Spacing = 5,
				Padding = new Thickness (5, 5, 5, 5),
				Orientation=StackOrientation.Vertical,
				Children = {
					lblNome,
					lblMensagem,
					horarioLido
				}
			};
			var frame = new Frame {
				BackgroundColor = Color.FromHex ("#E6E6E6"),
				Content = new StackLayout{Children = {layText}},
				OutlineColor=Color.Black,
				Padding=new Thickness(10,3, 10, 3),
				HasShadow=false,
			};
			var textoChat = new StackLayout () {
				Padding=new Thickness(30,0,0,0),
				Children={frame}
			};
			LayChat.Children.Add (textoChat);
			Device.StartTimer (TimeSpan.FromMilliseconds (100), () => {
				posicao(frame, ScrollToPosition.End, true);
				return false;
			});

			try{
			// Only the message text is escaped. The user id is sent both as idUsuario and as
			// de_idUsuario, and the teacher id as para_idUsuario.
			string url = string.Format(("https://api.school-portal.example/PortalAPI/Mensagens/gravarMensagem/json?token="+token+"&escola="+escola+"&turma="+turma+"&coddis="+codDis+"&subdis="+subDis+"&codigo="+codigo+"&idUsuario="+idUsuario+"&de_idUsuario="+idUsuario+"&para_idUsuario="+idProfessor+"&mensagem="+Uri.EscapeDataString(texto.Text ?? "")+""),"");
			using var httpClient = new HttpClient();
			httpClient.DefaultRequestHeaders.Add("User-Agent", "Other");
			var response = await httpClient.GetAsync(url);
			response.EnsureSuccessStatusCode();
				string data = await response.Content.ReadAsStringAsync ();

				JArray o = JArray.Parse("[" + data + "]");
				foreach (JToken item in o) {
					var json = item;

					foreach (JToken item1 in json["lista"]){

					codigoMensagem = item1.Value<string>("idMensagem");
					var de_nome = item1.Value<string>("de_nome");
					
					lblNome.Text = de_nome;
						// Seeds the key with "" so that the read-receipt timer below can index
						// Properties without a missing key.
						Application.Current.Properties["Codigo"+codigoMensagem] = "";

						_items.Add (codigoMensagem);
						// The server marks an unsaved message with the text "Null" as its id.
						if(codigoMensagem != "Null"){
						// The reply box is cleared only on success, so on failure the text stays
						// for another try.
						texto.Text = "";
						data1.Text="Enviado em "+diaAtual+"/"+mesAtual+" às "+horaAtual+":"+minutoAtual;
						data1.TextColor=Color.Green;
						activEnvio.IsVisible = false;
						activEnvio.IsRunning = false;
						Enviar.IsEnabled =true;
						}else{
							await DisplayAlert("Erro","Não foi possivel enviar a mensagem, tente novamente","OK");
							Enviar.IsEnabled =true;
							Enviar.IsVisible = true;
							textoChat.IsVisible = false;
						}
					}
				}
			}catch{
				await DisplayAlert("Erro","Não foi possivel enviar a mensagem, tente novamente","OK");
				Enviar.IsEnabled =true;
				Enviar.IsVisible = true;
				textoChat.IsVisible = false;
			}
			ActivityIndicatorLayout.IsVisible = false;
			activ.IsRunning = false;

			// Every 3 seconds the server is asked again until this message has a non-empty read
			// time. That time is then shown as "Lido em" and the timer stops. A message the server
			// did not save has no read time to wait for, and the poll ends with the page.
			if (codigoMensagem != "" && codigoMensagem != "Null")
			Device.StartTimer (TimeSpan.FromSeconds (3), () => {

					// Lido is not awaited. Each tick checks the value written by an earlier tick's
					// response: tick 1 starts a request and still reads "", and tick 2 sees the
					// read time that tick 1 stored.
					Lido(codigoMensagem,nomeAluno, nomeProf, foto, curso, escola, codigo, token,turma, codDis, subDis, idUsuario, idProfessor);

					if (Application.Current.Properties ["Codigo" + codigoMensagem].ToString () != "") {
						var lido = Application.Current.Properties ["Codigo" + codigoMensagem].ToString ();
						txtLido.Text = "Lido em " + lido;
						txtLido.IsVisible = true;

						return false;
					} else {
						return Navigation.NavigationStack.Contains(this);
					}
			});
			return _items;
		}

		/// <summary>
		/// Sends the comma-separated id list as read. The response body is read and discarded, and
		/// every failure is ignored.
		/// </summary>
		public async void GravarLido(string escola, string codigo, string token,string turma, string codDis, string subDis, string ListaLido){

			try{
				string url = string.Format(("https://api.school-portal.example/PortalAPI/Mensagens/gravarLido/json?token="+token+"&escola="+escola+"&turma="+turma+"&codigo="+codigo+"&coddis="+codDis+"&subdis="+subDis+"&lista="+ListaLido+""),"");
				using var httpClient = new HttpClient();
				httpClient.DefaultRequestHeaders.Add("User-Agent", "Other");
				var response = await httpClient.GetAsync(url);
				response.EnsureSuccessStatusCode();
				await response.Content.ReadAsStringAsync ();
			}catch{
			}
		}

		/// <summary>
		/// Fetches the first page and copies the "lido" value of codigoMensagem into
		/// Properties["Codigo"+id], where the timer in carregarMy reads it. It also resets index.
		/// </summary>
		public async void Lido(string codigoMensagem,string nomeAluno, string nomeProf, string foto, string curso, string escola, string codigo, string token,string turma, string codDis, string subDis,string idUsuario,string idProfessor){

			try{
			// Only the first page (anchor 0) is searched for codigoMensagem.
			string url = string.Format(("https://api.school-portal.example/PortalAPI/Mensagens/listarMensagens/json?token="+token+"&escola="+escola+"&turma="+turma+"&codigo="+codigo+"&coddis="+codDis+"&subdis="+subDis+"&pagina=0&idMensagemPag=0"),"");
					using var httpClient = new HttpClient();
					httpClient.DefaultRequestHeaders.Add("User-Agent", "Other");
					var response = await httpClient.GetAsync(url);
					response.EnsureSuccessStatusCode();
					var data = await response.Content.ReadAsStringAsync();

					JArray o = JArray.Parse("[" + data + "]");
					index = 0;
					foreach (JToken item in o) {
						var json = item;

						foreach (JToken item1 in json["lista"]){
							string idMensagem = item1.Value<string>("idMensagem");

							if(codigoMensagem == idMensagem){
								var lido = item1.Value<string>("lido");

								Application.Current.Properties["Codigo"+codigoMensagem] = lido;

							}
						}
					}
			}catch{

			}
		}

		/// <summary>
		/// Appends one polled message from the other side, scrolls to it with animation, and sends
		/// the pending read receipts. ListaLido already holds this message's id when it is unread.
		/// Example: a poll returns unread A and then B, so A is sent as "A", the list is cleared,
		/// and B is then sent as "B".
		/// </summary>
		public void carregarYou(string nome, string text, string idMensagem, string dataEnviado, string de_nome)
		{

			barra = 1;


			var lblNome = new Label () { Text = de_nome, FontSize = 9, TextColor=Color.White};
			var img = new Image () { Source="m.png",HeightRequest=10};
			var nomeLayout = new StackLayout () {
				Orientation=StackOrientation.Horizontal,
				Children={img,lblNome}
			};

			var horario = new Label () { Text = "Enviado em "+dataEnviado,FontSize=9, TextColor=Color.White, HorizontalOptions = LayoutOptions.End };
			var lblMensagem = new Label () { Text = text, TextColor=Color.White };
			var layText = new StackLayout () {
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Spacing = 5,
				Padding = new Thickness (5, 5, 5, 5),
				Orientation=StackOrientation.Vertical,
				Children = {
					nomeLayout,
					lblMensagem,
					horario
				}
			};
			var frame = new Frame {
				BackgroundColor = Color.FromHex ("#355D90"),
				Content = new StackLayout{Children = {layText}},
				OutlineColor=Color.White,
				Padding=new Thickness(10,3, 10, 3),
				HasShadow=false,
			};
			var textoChatyou = new StackLayout () {
				Padding=new Thickness(0,0,30,0),
				Children={frame}
			};
			LayChat.Children.Add (textoChatyou);
			if (barra == 1) {
			Device.StartTimer (TimeSpan.FromMilliseconds (100), () => {
				posicao(textoChatyou, ScrollToPosition.End, true);
				return false;
			});

				if (ListaLido != "") {
					ListaLido = ListaLido.Remove (ListaLido.Length - 1);

					GravarLido(Application.Current.Properties ["Escola"].ToString (),Application.Current.Properties ["Codigo"].ToString (),Application.Current.Properties ["Token"].ToString (),Application.Current.Properties ["Turma"].ToString () ,Application.Current.Properties ["CodDis"].ToString () ,Application.Current.Properties ["SubDis"].ToString () ,ListaLido);
					ListaLido = "";
				}
				barra = 0;
			}
		}



		/// <summary>
		/// Scrolls the page's scroll field so that the element sits at the given position.
		/// </summary>
		public async void posicao(Element element,ScrollToPosition position, bool animated){

			await scroll.ScrollToAsync (element, position, animated);
			
		}

		/// <summary>
		/// One message as received. At the call in CarregarLista, codigoAluno is given
		/// professor_nome and IdUsuario is given the current user's id, not the sender's.
		/// </summary>
		public class ConectList{
			public ConectList(string etapa, string turma, string codDis, string codigoAluno, string dataHora, string idUsuario, string de_idUsuario, string de_nome, string para_idUsuario, string para_nome, string mensagem, string lido, string lidoPor_nome){
				this.Etapa = etapa;
				this.Turma = turma;
				this.CodDis = codDis;
				this.CodigoAluno = codigoAluno;
				this.DataHora = dataHora;
				this.IdUsuario = idUsuario;
				this.De_idUsuario = de_idUsuario;
				this.De_nome = de_nome;
				this.Para_idUsuario = para_idUsuario;
				this.Para_nome = para_nome;
				this.Mensagem = mensagem;
				this.Lido = lido;
				this.LidoPor_nome = lidoPor_nome;
			}

			public string Etapa {get;set;}
			public string Turma{ get; set; }

			public string CodDis{ get; set; }

			public string CodigoAluno {get; set;}

			public string DataHora{ get; set; }

			public string IdUsuario{ get; set; }

			public string De_idUsuario{ get; set; }

			public string De_nome{ get; set; }

			public string Para_idUsuario {get; set;}

			public string Para_nome{ get; set; }

			public string Mensagem {get; set;}

			public string Lido{ get; set; }

			public string LidoPor_nome{ get; set; }

		}
	}
}
