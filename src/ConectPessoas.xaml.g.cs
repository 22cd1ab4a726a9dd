namespace App1 {
    using System;
    using System.Threading.Tasks;
    using System.Collections.Generic;

    using Newtonsoft.Json.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using Xamarin.Forms;
    using Plugin.Connectivity;

    public class ConectPessoas : global::Xamarin.Forms.ContentPage
    {
        private int index;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "0.0.0.0")]
        private global::Xamarin.Forms.StackLayout LayPrincipal;
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "0.0.0.0")]
        private global::Xamarin.Forms.StackLayout LayTopo;
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "0.0.0.0")]
        private global::Xamarin.Forms.StackLayout LayImagem;
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "0.0.0.0")]
        private global::Xamarin.Forms.Image imgFoto;
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "0.0.0.0")]
        private global::Xamarin.Forms.StackLayout LayNome;
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "0.0.0.0")]
        private global::Xamarin.Forms.Label txtNome;
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "0.0.0.0")]
        private global::Xamarin.Forms.StackLayout LayInfo;
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "0.0.0.0")]
        private global::Xamarin.Forms.Label txtCurso;
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "0.0.0.0")]
        private global::Xamarin.Forms.StackLayout msg;
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "0.0.0.0")]
        private global::Xamarin.Forms.StackLayout LayList;
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "0.0.0.0")]
        private global::Xamarin.Forms.StackLayout ActivityIndicatorLayout;
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "0.0.0.0")]
        private global::Xamarin.Forms.ActivityIndicator activ;
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "0.0.0.0")]
        private global::Xamarin.Forms.StackLayout Rodape;
        
        public ConectPessoas (string escola, string nomeAluno, string codigo, string foto, string curso, string token)
        {
            this.InitializeComponent ();
            
            if (Xamarin.Forms.Device.OS != TargetPlatform.Android) {
                Xamarin.Forms.NavigationPage.SetHasNavigationBar(this, false);
            }
            
            try {
                App.Current.Properties["retorno"] = "False";
                txtNome.Text = nomeAluno;
                txtCurso.Text = curso;
                imgFoto.Source = foto;
                
                this.ActivityIndicatorLayout.IsVisible = true;
                this.activ.IsRunning = true;
                
                CarregarLista (nomeAluno, foto, curso, escola, codigo, token);
            }
            catch
            {

            }
        }
        
        private List<pessoaLista> Listpessoa = new List<pessoaLista>();
        public async Task<List<string>> CarregarLista(string nomeAluno, string foto, string curso, string escola, string codigo, string token)
        {
            try {

                List<string> Lista = new List<string> ();
                string uri2 = string.Format ("https://api.escola.example/EscolaAPI/Mensagens/listarDisciplinas/json?escola=" + escola + "&codigo=" + codigo + "&token=" + token, string.Empty);
                using var client = new HttpClient { };
                client.DefaultRequestHeaders.Add ("User-Agent", "Other");
                var response = await client.GetAsync (uri2);
                response.EnsureSuccessStatusCode ();
                string json1 = await response.Content.ReadAsStringAsync ();
                string json = "[" + json1 + "]";
                var array = JArray.Parse (json);
                foreach (var resposta in array) {        
                    var resultado = resposta ["resultado"];
                    var Retorno = resultado.Value<string> ("retorno");
                    App.Current.Properties ["retorno"] = Retorno;

                    if (Retorno == "True") {
                        foreach (var entity in array) {
                            foreach (var entity2 in entity ["lista"]) {

                                int idProfessor = entity2.Value<int> ("idProfessor");
                                 int idUsuario = entity2.Value<int> ("idUsuario");
                                var etapa = entity2.Value<string> ("etapa");
                                 string turma = entity2.Value<string> ("turma");
                                 string codDis = entity2.Value<string> ("codDis");
                                 string subDis = entity2.Value<string> ("subDis");
                                 string nome_professor = entity2.Value<string> ("professor_nome");
                                string sexo = entity2.Value<string> ("professor_sexo");
                                string disciplina_nome = entity2.Value<string> ("disciplina_nome");
                                string qtd = entity2.Value<string> ("qtde");
                                 string dataHora = entity2.Value<string> ("dataHora");
                                 string indResposta = entity2.Value<string> ("indResposta");
                                 pessoaLista p = new pessoaLista (sexo, nome_professor, disciplina_nome, Convert.ToInt32 (qtd));

                                Listpessoa.Add (p);

                                montarLista (nomeAluno, codigo, foto, codDis, subDis, curso, token, sexo, nome_professor, disciplina_nome, qtd, escola, turma, idProfessor, idUsuario,  dataHora, indResposta);

                            }
                        }
                    } else {
                        var exibirMensagem = await DisplayAlert ("O Token é inválido", "Reiniciar Sessão", null, "OK");
                        if (!exibirMensagem) {
                            if (Xamarin.Forms.Device.OS == TargetPlatform.Android) {
                                await Navigation.PopToRootAsync ();
                            } else {
                                await Navigation.PopToRootAsync ();
                            }
                        }
                    }
                }
                json1 = null;
                if (Listpessoa.Count == 0) {
                    this.msg.IsVisible = true;
                }
                json = null;
                array = null;
                
            }
            catch {
                DisplayAlert ("Erro", "Opps aconteceu um erro inesperado, tente novamente !", "OK");
            }
            
            this.ActivityIndicatorLayout.IsVisible = false;
            this.activ.IsRunning = false;
            
            return new List<string> ();
        }
        
        public async void montarLista(string nomeAluno, string codigo, string foto, string codDis, string subDis,
            string curso, string token, string sexo, string nome_professor, string disciplina_nome, string qtd, string escola,
            string turma, int idProfessor, int idUsuario, string DataHora, string indResposta)
        {
            
            try
            {
                App.Current.Properties [turma + codDis + subDis] = qtd;
                
                var img = new Image{ Source = sexo, HeightRequest = 40 };
                     
                var lblProfessor = new Label
                {
                    Text = nome_professor,
                    FontAttributes = FontAttributes.Bold, 
                    FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                    TextColor = Color.Black,
                    VerticalOptions= LayoutOptions.Center
                };

                var lblDisciplina = new Label
                {
                    Text = disciplina_nome,  
                    FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                    TextColor = Color.Black,
                    VerticalOptions= LayoutOptions.Center
                };
                
                var nome = new StackLayout
                {
                    Spacing = 1,
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand, 
                    Children = {
                        lblProfessor,
                        lblDisciplina
                    }
                };

                var notIcon = new Image
                {
                    Source = "not2.png"
                };

                var numNot = new Label
                {
                    Text = App.Current.Properties[turma + codDis + subDis].ToString(),
                    VerticalOptions= LayoutOptions.CenterAndExpand,
                    HorizontalOptions= LayoutOptions.CenterAndExpand,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.White
                };
                var contNot = new StackLayout
                {
                    VerticalOptions= LayoutOptions.CenterAndExpand,
                    HorizontalOptions= LayoutOptions.CenterAndExpand,
                    Children = {
                        notIcon
                    }
                };

                var contNumNot = new StackLayout
                {
                    VerticalOptions= LayoutOptions.CenterAndExpand,
                    HorizontalOptions= LayoutOptions.CenterAndExpand,
                    Children = {
                        numNot
                    }
                };
                
                var al = new AbsoluteLayout
                {
                    VerticalOptions= LayoutOptions.CenterAndExpand,
                    HorizontalOptions= LayoutOptions.CenterAndExpand, 
                    Children = {
                        { contNot, new Rectangle (0, 0, 1, 1), AbsoluteLayoutFlags.All }, 
                        { contNumNot, new Rectangle (0, 0, 1, 1), AbsoluteLayoutFlags.All }
                    }
                };
                bool visivel = true;
                Color cor = Color.Red;
                if (qtd == "0") {
                    visivel = false;
                    cor = Color.Gray;

                }
                al.IsVisible = visivel;
                var data = new Label
                {
                    Text = "",
                    FontSize = 9,
                    TextColor = cor,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions= LayoutOptions.End
                };
                var hora = new Label
                {
                    Text = "",
                    FontSize = 9,
                    TextColor = cor,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions= LayoutOptions.End
                };
                var layNot = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,     
                    HorizontalOptions = LayoutOptions.Center,     
                    Children = {
                        al
                    }
                };
                
                var layNot2 = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,     
                    HorizontalOptions = LayoutOptions.Center,
                    Spacing = 0,
                    Children = {
                        layNot,
                        data,
                        hora
                        
                    }
                };
                
                var mainStackProgram = new StackLayout
                {
                    BackgroundColor = Color.FromHex("#E6E6E6"),
                    HorizontalOptions = LayoutOptions.FillAndExpand, 
                    Spacing = 15, 
                    Padding = new Thickness (5, 5, 10+5, 5),
                    Orientation = StackOrientation.Horizontal, 
                    Children = {
                        img,
                        nome,
                        layNot2
                    }
                };
                
                var frame = new Frame
                {
                    BackgroundColor = Color.FromHex("#E6E6E6"),
                    Content = new StackLayout
                    {
                        Children = {
                            mainStackProgram
                        }
                    },
                    OutlineColor = Color.Gray,
                    Padding = new Thickness(3, 3, 3, 3),
                };
                LayList.Children.Add (frame);

                //Ação da lista de mensagem//
                    var tapGestureRecognizer = new TapGestureRecognizer();
                    tapGestureRecognizer.Tapped += async (sender, e) =>
                {
                    this.ActivityIndicatorLayout.IsVisible = true;
                    this.activ.IsRunning = true;
                    layNot.IsVisible = false;
                    data.TextColor = Color.Gray;
                    hora.TextColor = Color.Gray;
                    if (CrossConnectivity.Current.IsConnected) {
                        await Navigation.PushAsync (new Conect (nomeAluno, codigo, foto, curso, token, nome_professor, sexo, escola, turma, codDis, subDis, idProfessor, idUsuario, disciplina_nome, indResposta));
                    } else {
                        DisplayAlert ("Erro", "Verifique sua Conexão com a internet", "OK");
                    }
                    this.ActivityIndicatorLayout.IsVisible = false;
                    this.activ.IsRunning = false;
                };
                mainStackProgram.GestureRecognizers.Add(tapGestureRecognizer);
                    

                //fim da lista//
                
            }
            catch 
            {
                
            }
        }
        
        public async Task<string> notificacao(int index, string escola, string codigo, string token, string idProfessor, string idUsuario, string turma, string codDis, string subDis)
        {
            
            string retorno = "0";

            try {
                string disciplina = turma + codDis + subDis;
                string uri2 = string.Format("https://api.escola.example/EscolaAPI/Mensagens/listarDisciplinas/json?escola=" + escola + "&codigo=" + codigo + "&token=" + token, string.Empty);
                using var client = new HttpClient { };
                client.DefaultRequestHeaders.Add("User-Agent", "Other");
                var response = await client.GetAsync(uri2);
                response.EnsureSuccessStatusCode();
                string json1 = await response.Content.ReadAsStringAsync();
                
                string json = "[" + json1 + "]";
                foreach (var resposta in JArray.Parse(json)) {        
                    var resultado = resposta["resultado"];
                    var Retorno = resultado.Value<string>("retorno");
                    App.Current.Properties["retorno"] = Retorno;
    
                    if (App.Current.Properties["retorno"].ToString() != "False") {
                        foreach (var entity2 in resposta["lista"]) {

                            string turma1 = entity2.Value<string> ("turma");
                            string codDis1 = entity2.Value<string> ("codDis");
                            string subDis1 = entity2.Value<string> ("subDis");
                            if (turma1 + codDis1 + subDis1 == disciplina) {
                                App.Current.Properties[turma + codDis + subDis] = entity2.Value<string> ("qtde");
                            }

                        }
                    }

                }

                index = 0;
                disciplina = null;
                
            }
            catch
            {
                
            }
            
            return retorno;
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "0.0.0.0")]
        private void InitializeComponent()
        {
            global::Xamarin.Forms.Xaml.Extensions.LoadFromXaml(this, typeof(ConectPessoas));
            LayPrincipal = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.StackLayout>(this, "LayPrincipal");
            LayTopo = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.StackLayout>(this, "LayTopo");
            LayImagem = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.StackLayout>(this, "LayImagem");
            imgFoto = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.Image>(this, "imgFoto");
            LayNome = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.StackLayout>(this, "LayNome");
            txtNome = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.Label>(this, "txtNome");
            LayInfo = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.StackLayout>(this, "LayInfo");
            txtCurso = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.Label>(this, "txtCurso");
            msg = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.StackLayout>(this, "msg");
            LayList = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.StackLayout>(this, "LayList");
            ActivityIndicatorLayout = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.StackLayout>(this, "ActivityIndicatorLayout");
            activ = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.ActivityIndicator>(this, "activ");
            Rodape = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.StackLayout>(this, "Rodape");
        }
        
        public class pessoaLista
        {
            public pessoaLista (string sexo, string nome, string turma, int not)
            {
                Sexo = sexo;
                Nome = nome;
                Turma = turma;
                Not = not;
            }
            
            public string Sexo { get; set; }
            
            public string Nome { get; set; }
            
            public string Turma { get; set; }
            
            public int Not { get; set; }
        }
    }
}
