/*
 * Tests the provider's web commands against a real HTTP server on the loopback address.
 * ProviderRun builds a widget surface whose movie sets a zero bottom margin, runs INIT_APP, plays
 * the given lines and ends with a READ_REG of a missing key into _root.done. The tests wait for
 * that final call before they read the answers from the earlier lines. LocalServer takes a free
 * port, serves fixed pages from a background thread and records the raw URL of each request, so
 * the tests can check the exact query the provider built. ProviderWebTests deletes weather.xml
 * from the app's cfg folder before and after each test, and removes the folder afterwards only if
 * it created it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using FECommandProvider;
using Xunit;

namespace FEWidgets.Tests
{
    /// <summary>The widget surface with FECommandProvider loaded, playing the given movie lines.</summary>
    static class ProviderRun
    {
        /// <summary>
        /// Prefix of the call that the closing READ_REG in Run produces.
        /// GetRssFeedAndGetUrlAnswerWithThePageOrNothing waits for it before it checks the
        /// variables set by earlier lines.
        /// </summary>
        public const string Done = "SetVariable _root.done = ";

        /// <summary>The movie's lines, then READ_REG of a missing key into _root.done (Done).</summary>
        public static Surface Run(params string[] lines)
        {
            // Fixed start of the movie: the bottom margin is set to zero, then INIT_APP runs. The
            // caller's lines follow in the order given.
            List<string> movie = new List<string> { "$_root.FEWidgetsAPI.DownMargin 0", "INIT_APP" };
            movie.AddRange(lines);
            // The key does not exist, so the answer carries no useful value. It only marks the end
            // of the movie.
            movie.Add("READ_REG HKLM\\Software\\NoSuchKey,Value,_root.done");
            // Arguments are the Flash 7 settings, no widget definitions, the shared provider list
            // and the movie lines.
            return new Surface("<Set Name=\"UseFlash7\" Value=\"true\"/>", "", Surface.Providers, movie.ToArray());
        }

        /// <summary>
        /// Builds a RaiseEvent call with the name and the value separated by a tab. For example,
        /// Event("LayoutChanged", "1") gives CallFunction RaiseEvent(LayoutChanged\t1), the form
        /// SurfaceJobTests looks for.
        /// </summary>
        public static string Event(string name, string value)
        {
            return "CallFunction RaiseEvent(" + name + "\t" + value + ")";
        }

        /// <summary>The value that the provider set last in the variable, null when none.</summary>
        public static string Variable(Surface s, string name)
        {
            // Every recorded call is scanned and a later match overwrites an earlier one, so the
            // last assignment wins. A variable set to an empty value gives "", not null. That is
            // how the 404 case of GET_URL differs from a variable that was never set.
            string prefix = "SetVariable " + name + " = ";
            string value = null;
            foreach (string c in s.Calls)
                if (c.StartsWith(prefix))
                    value = c.Substring(prefix.Length);
            return value;
        }
    }

    /// <summary>An HTTP server on 127.0.0.1 serving fixed pages by path; others answer 404.</summary>
    public class LocalServer : IDisposable
    {
        /// <summary>
        /// Base address ending in a slash, as HttpListener prefixes require; tests append page
        /// paths to it.
        /// </summary>
        public readonly string Url;
        /// <summary>
        /// Path plus query of each request in arrival order. The serving thread adds to it under a
        /// lock on the list.
        /// </summary>
        public readonly List<string> Requests = new List<string>();
        /// <summary>
        /// Keyed by path only. Queries are ignored when a page is looked up.
        /// </summary>
        readonly Dictionary<string, string> pages = new Dictionary<string, string>();
        readonly HttpListener listener = new HttpListener();

        /// <summary>
        /// Arguments come as path, page pairs; if a path repeats, its last page wins.
        /// </summary>
        public LocalServer(params string[] pathsAndPages)
        {
            for (int i = 0; i < pathsAndPages.Length; i += 2)
                pages[pathsAndPages[i]] = pathsAndPages[i + 1];
            // Binding to port 0 makes the system pick a free loopback port. The probe is stopped
            // at once so that HttpListener can take that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            // A background thread does not keep the test process alive if Dispose is never
            // reached.
            Thread t = new Thread(Serve);
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Serves one request at a time. When Dispose closes the listener, GetContext throws and
        /// the loop ends, which is the only way it stops.
        /// </summary>
        void Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                try
                {
                    c = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                lock (Requests)
                    Requests.Add(c.Request.RawUrl);
                string page;
                // Only AbsolutePath is matched, so a request for /weather.xml?w=1&u=c finds the
                // /weather.xml page. Unknown paths get status 404.
                c.Response.StatusCode = pages.TryGetValue(c.Request.Url.AbsolutePath, out page) ? 200 : 404;
                // page is null after a failed lookup, so a 404 goes out with an empty body.
                byte[] body = Encoding.UTF8.GetBytes(page ?? "");
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        }

        public void Dispose()
        {
            // Closing the listener unblocks GetContext in Serve and stops its thread.
            listener.Close();
        }
    }

    /// <summary>GET_WEATHER, GET_RSSFEED and GET_URL, answered from a local server.</summary>
    public class ProviderWebTests : IDisposable
    {
        readonly string cfg = Path.Combine(Surface.AppPath, "cfg");
        /// <summary>
        /// Whether cfg existed before the test, so Dispose removes the folder only if this class
        /// created it.
        /// </summary>
        readonly bool hadCfg;

        /// <summary>
        /// A weather feed with location, units, wind, atmosphere, the current condition and two
        /// forecasts.
        /// </summary>
        const string Feed = "<?xml version=\"1.0\"?>\n<rss version=\"2.0\" xmlns:yweather=\"http://xml.weather.yahoo.com/ns/rss/1.0\"><channel>"
            + "<title>Weather - Springfield</title>\n<yweather:location city=\"Springfield\" region=\"IL\" country=\"US\"/>"
            + "<yweather:units temperature=\"C\" distance=\"km\" pressure=\"mb\" speed=\"km/h\"/>"
            + "<yweather:wind chill=\"10\" direction=\"270\" speed=\"15\"/>"
            + "<yweather:atmosphere humidity=\"61\" visibility=\"9.99\" pressure=\"1015\" rising=\"0\"/>"
            + "<item><title>Now</title><yweather:condition text=\"Fair\" code=\"34\" temp=\"13\"/>"
            + "<yweather:forecast day=\"Mon\" low=\"5\" high=\"16\" text=\"Sunny\" code=\"32\"/>"
            + "<yweather:forecast day=\"Tue\" low=\"2\" high=\"9\" text=\"Rain\" code=\"12\"/></item></channel></rss>";
        /// <summary>
        /// Expected answer traced from Feed: "city, country", current temp 13, the first forecast's
        /// high 16 and low 5, the four units, wind speed 15 and direction 270, humidity 61,
        /// visibility 9.99, pressure 1015, condition Fair/34, then the first forecast's Sunny/32.
        /// Region, wind chill, rising and the second forecast do not appear.
        /// </summary>
        const string Weather = "Springfield, US|13|16|5|C|km|mb|km/h|15|270|61|9.99|1015|Fair|34|Sunny|32";

        /// <summary>
        /// Channel title, an image title that must not show up, an item whose description holds
        /// escaped markup, and an item with a title only. The expected RSS answer is "Local
        /// News&amp;First&amp;Short text&amp;Second".
        /// </summary>
        const string News = "<?xml version=\"1.0\"?>\n<rss version=\"2.0\"><channel>\n  <title>Local News</title>\n"
            + "  <image><title>Logo</title></image>\n"
            + "  <item><title>First</title><description>Short text&lt;br/&gt;more</description></item>\n"
            + "  <item><title>Second</title></item>\n</channel></rss>";

        public ProviderWebTests()
        {
            Dialogs.Start();
            // Removing any stored weather.xml means the first GET_WEATHER finds no stored
            // settings, which the first test needs to see the WeatherConfig dialog.
            hadCfg = Directory.Exists(cfg);
            Directory.CreateDirectory(cfg);
            File.Delete(Path.Combine(cfg, "weather.xml"));
        }

        public void Dispose()
        {
            File.Delete(Path.Combine(cfg, "weather.xml"));
            if (!hadCfg)
                Directory.Delete(cfg, true);
        }

        void StoreWeather(string url, string units)
        {
            File.WriteAllText(Path.Combine(cfg, "weather.xml"),
                "<WConfig><Set key=\"rssurl\" value=\"" + url + "\"/><Set key=\"units\" value=\"" + units + "\"/></WConfig>");
        }

        [Fact]
        public void GetWeatherAsksForTheFeedOnceThenAnswersFromIt()
        {
            using (LocalServer server = new LocalServer("/weather.xml", Feed))
            using (Surface s = ProviderRun.Run("GET_WEATHER _root.w", "GET_WEATHER _root.w2"))
            {
                Form config = Dialogs.WaitForForm("WeatherConfig");
                Assert.NotNull(config);
                // The dialog's controls belong to its own UI thread, so they are changed through
                // Invoke.
                config.Invoke(new MethodInvoker(delegate
                {
                    config.Controls["TxtUrl"].Text = server.Url.Substring("http://".Length) + "weather.xml?w=1";
                    ((RadioButton)config.Controls["RDC"]).Checked = true;
                    ((Button)config.Controls["BtnSave"]).PerformClick();
                }));
                Assert.True(s.Called("SetVariable _root.w = " + Weather));
                Assert.True(s.Called("SetVariable _root.w2 = " + Weather));
                Assert.Equal(new[] { "/weather.xml?w=1&u=c", "/weather.xml?w=1&u=c" }, server.Requests);
                string stored = File.ReadAllText(Path.Combine(cfg, "weather.xml"));
                Assert.Contains("value=\"" + server.Url + "weather.xml?w=1\"", stored);
            }
        }

        [Fact]
        public void WeatherDialogKeepsTheGivenUnitsAndASecureAddress()
        {
            // The callback presses Save as soon as the WeatherConfig form appears. The dialog must
            // return an HTTPS address in any letter case, and the Celsius choice, as they were
            // given.
            string saved = Ui.Run(delegate
            {
                using (WeatherConfig config = new WeatherConfig())
                {
                    config.RssUrl = "HTTPS://feeds.example/weather.xml?w=1";
                    config.UseCelcius = true;
                    config.ShowDialog();
                    return config.RssUrl + "|" + config.UseCelcius;
                }
            }, "WeatherConfig", f => Ui.On(f, ((Button)f.Controls["BtnSave"]).PerformClick));
            Assert.Equal("HTTPS://feeds.example/weather.xml?w=1|True", saved);
        }

        /// <summary>
        /// Both commands take "url|variable". The missing gone.txt page gives the variable an empty
        /// value and also shows a dialog containing "(404)".
        /// </summary>
        [Fact]
        public void GetRssFeedAndGetUrlAnswerWithThePageOrNothing()
        {
            using (LocalServer server = new LocalServer("/news.xml", News, "/hello.txt", "hello there"))
            using (Surface s = ProviderRun.Run("GET_RSSFEED " + server.Url + "news.xml|_root.rss",
                "GET_URL " + server.Url + "hello.txt|_root.url", "GET_URL " + server.Url + "gone.txt|_root.gone"))
            {
                Assert.True(s.Called(ProviderRun.Done));
                Assert.Equal("Local News&First&Short text&Second", ProviderRun.Variable(s, "_root.rss"));
                Assert.Equal("hello there", ProviderRun.Variable(s, "_root.url"));
                Assert.Equal("", ProviderRun.Variable(s, "_root.gone"));
                Assert.True(Dialogs.Shown("(404)"));
            }
        }

        [Fact]
        public void RssKeepsTheFirstTitleAndEachItemsTitleAndTextUpToMarkup()
        {
            // Expected "A&T1&D1&only ": only the first channel title and the first title and
            // description of each item are kept. A description is cut where markup starts, and an
            // item without a title adds only its description.
            string declared = "<?xml version=\"1.0\"?><rss><channel><title>A</title><title>B</title>"
                + "<item><title>T1</title><title>T2</title><description>D1</description><description>D2</description></item>"
                + "<item><description>only &lt;b&gt;text</description></item></channel></rss>";
            string plain = "<rss><channel><title>P</title><item><title>T</title><description>D</description></item></channel></rss>";
            // bad.xml is cut off mid-document, so parsing it fails; the expected answer is null,
            // as for the missing none.xml page, which gives a 404.
            using (LocalServer server = new LocalServer("/a.xml", declared, "/bad.xml", "<rss><channel><title>A</title><item>", "/plain.xml", plain))
            {
                Assert.Equal("A&T1&D1&only ", Navigator.GetRSS(server.Url + "a.xml"));
                Assert.Equal("P&T&D", Navigator.GetRSS(server.Url + "plain.xml"));
                Assert.Null(Navigator.GetRSS(server.Url + "bad.xml"));
                Assert.Null(Navigator.GetRSS(server.Url + "none.xml"));
            }
        }

        [Fact]
        public void WeatherTakesTheFirstForecastAndStoredUnitsAndNeedsALocation()
        {
            // Removes the location element; without it the weather answer is expected to be empty.
            string noLocation = Feed.Replace("<yweather:location city=\"Springfield\" region=\"IL\" country=\"US\"/>", "");
            using (LocalServer server = new LocalServer("/weather.xml", Feed, "/nowhere.xml", noLocation))
            {
                // The stored address already has u=f, but the stored units c decide the query: the
                // request is expected as /weather.xml?w=1&u=c. Empty units give u=f, as the second
                // request shows.
                StoreWeather(server.Url + "weather.xml?w=1&amp;u=f", "c");
                Assert.Equal(Weather, FECommandProvider.Weather.Get());
                StoreWeather(server.Url + "nowhere.xml?w=2", "");
                Assert.Equal("", FECommandProvider.Weather.Get());
                StoreWeather(server.Url + "gone.xml?w=3", "c");
                Assert.Equal("", FECommandProvider.Weather.Get());
                // A failed page still leaves its request in the log, so three requests are
                // expected in order.
                Assert.Equal(new[] { "/weather.xml?w=1&u=c", "/nowhere.xml?w=2&u=f", "/gone.xml?w=3&u=c" }, server.Requests);
            }
        }
    }
}
