/*
 * Shows the bills the caller passes in through the XAML list. When a row is tapped, it passes that
 * bill's LinhaDigitavel to the IClipBoard service that DependencyService finds, then clears the
 * selection so the same row can be tapped again.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace App1
{
    public partial class Financeiro : ContentPage
    {
        /// <summary>
        /// One row of the list: six strings set once in the constructor and kept exactly as the
        /// caller gave them, with no parsing.
        /// </summary>
        public class FinanceiroList
        {
            public FinanceiroList(string tipo, string vencimento, string valor, string valorPago, string linhaDigitavel, string situacao)
            {
                Tipo = tipo;
                Vencimento = vencimento;
                Valor = valor;
                ValorPago = valorPago;
                LinhaDigitavel = linhaDigitavel;
                Situacao = situacao;
            }
            public string Tipo { get; private set; }
            public string Vencimento { get; private set; }
            public string Valor { get; private set; }
            public string ValorPago { get; private set; }
            public string LinhaDigitavel { get; private set; }
            public string Situacao { get; private set; }
        }

        public Financeiro(List<FinanceiroList> lista)
        {
            InitializeComponent();

            list.ItemsSource = lista;

            //a linha digitavel do boleto escolhido vai para a area de transferencia
            list.ItemSelected += (sender, e) =>
            {
                // Clearing the selection below raises ItemSelected again with a null item, and
                // this return ends that second call.
                if (e.SelectedItem == null) return;
                DependencyService.Get<IClipBoard>().Cut((e.SelectedItem as FinanceiroList).LinhaDigitavel);
                ((ListView)sender).SelectedItem = null;
            };
        }
    }
}
