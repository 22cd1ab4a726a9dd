/*
 * Keeps the device's last position in Application.Current.Properties and reports it to the
 * EstouChegando endpoint for each shared student: one request per property key starting with
 * "GPS", whose remainder is the student code. locator_PositionChanged sends ativo 1, and
 * desativarGps sends ativo 0 for one student. Both need the Token and Escola properties to exist
 * already, or the lookup fails.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Plugin.Geolocator.Abstractions;
using Xamarin.Forms;

namespace App1
{
    public class Gps
    {
        //guarda a posicao e envia para cada aluno que esta sendo compartilhado ("GPS" + codigo)
        public async void locator_PositionChanged(object sender, PositionEventArgs e)
        {
            // With the invariant culture the decimal point stays a dot, so -23.5 goes out as
            // "-23.5" rather than "-23,5" under a Portuguese culture.
            var latitude = e.Position.Latitude.ToString(CultureInfo.InvariantCulture);
            var longitude = e.Position.Longitude.ToString(CultureInfo.InvariantCulture);
            Application.Current.Properties["Latitude"] = latitude;
            Application.Current.Properties["Longitude"] = longitude;

            // ToList copies the keys first because the loop awaits between requests and the
            // dictionary may change meanwhile. A key "GPS123" sends codigo "123".
            foreach (var chave in Application.Current.Properties.Keys.Where(k => k.StartsWith("GPS")).ToList())
                await GetAsync(latitude, longitude, Application.Current.Properties["Token"].ToString(), Application.Current.Properties["Escola"].ToString(), chave.Substring(3), "1");
        }

        //avisa que o compartilhamento terminou
        public async void desativarGps(string latitude, string longitude, string token, string escola, string codigo)
        {
            await GetAsync(latitude, longitude, token, escola, codigo, "0");
        }

        public async Task GetAsync(string latitude, string longitude, string token, string escola, string codigo, string ativo)
        {
            // Network failures and non-success statuses both end in the empty catch, so callers
            // never learn whether the report arrived.
            try
            {
                using var client = new HttpClient();
                client.DefaultRequestHeaders.Add("User-Agent", "Other");
                var response = await client.GetAsync("https://api.escola-app.example/EscolaAPI/Aluno/EstouChegando/json?token=" + token + "&escola=" + escola + "&codigo=" + codigo + "&latitude=" + latitude + "&longitude=" + longitude + "&ativo=" + ativo);
                response.EnsureSuccessStatusCode();
            }
            catch
            {

            }
        }
    }
}
