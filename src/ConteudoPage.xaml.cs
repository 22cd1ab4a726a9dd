/*
 * Shows a title, content and task text, turning each "<BR>" marker into a line break, and hides
 * the back button on Android.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace App1
{
	public partial class ConteudoPage : ContentPage
	{
		public ConteudoPage (string titulo, string conteudo, string tarefa)
		{
			InitializeComponent();

			if (Device.OS == TargetPlatform.Android) {
				NavigationPage.SetHasBackButton (this, false);
			}
			titulop.Text = titulo;
            conteudop.Text = conteudo.Replace("<BR>", "\r\n");
            tarefap.Text = tarefa.Replace("<BR>", "\r\n");
            
		}
	}
}
