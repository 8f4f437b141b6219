/*
 * When the window loads, it fetches version.json from GuncellemeImzasi.KanalOnEki and passes the
 * text to Manifest.Cozumle. A non-null manifest goes to KurulumMotoru.KurAsync, and after that
 * completes the window starts motor.HedefExe and closes itself. Engine status updates are applied
 * to DurumMetni, Ilerleme and AyrintiMetni through Dispatcher.Invoke. Any exception ends with its
 * message shown in DurumMetni.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Windows;

namespace LanbeVex
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            Loaded += async (_, _) =>
            {
                try
                {
                    string json;
                    using (HttpClient http = new HttpClient())
                    {
                        json = await http.GetStringAsync(GuncellemeImzasi.KanalOnEki + "version.json");
                    }
                    Manifest m = Manifest.Cozumle(json);
                    // Cozumle returns null both for unparseable JSON and for a signature that does
                    // not verify, so in either case nothing is installed.
                    if (m == null)
                    {
                        DurumMetni.Text = "Sürüm dosyası doğrulanamadı.";
                        return;
                    }
                    KurulumMotoru motor = new KurulumMotoru(new KurulumMotoru.Ayarlar
                    {
                        Durum = (ileti, yuzde, ayrinti) => Dispatcher.Invoke(() =>
                        {
                            DurumMetni.Text = ileti;
                            Ilerleme.Value = yuzde;
                            AyrintiMetni.Text = ayrinti ?? "";
                        }),
                    });
                    await motor.KurAsync(m, CancellationToken.None);
                    Process.Start(motor.HedefExe);
                    Close();
                }
                catch (Exception e)
                {
                    DurumMetni.Text = e.Message;
                }
            };
        }
    }
}
