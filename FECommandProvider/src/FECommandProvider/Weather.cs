/*
 * Reads current weather from a configured RSS url and flattens it into one '|'-separated string.
 * Configure loads the url from cfg\weather.xml under the application path. When that url is
 * missing or a reconfigure is forced, Configure asks the user through a WeatherConfig dialog and
 * stores the url and a unit letter. Get makes sure the url carries a '&u=' unit parameter,
 * downloads the feed, copies attributes of the yweather elements into a WeatherInfo, and returns
 * that object's ToString. A WeatherInfo with no location renders as an empty string, which is also
 * what Get returns when no url is set.
 */
using System;
using System.Net;
using System.Text;
using System.Xml;
using BelteNo;
using BelteNo.Config;

namespace FECommandProvider
{
    /// <summary>
    /// Summary description for Weather.
    /// </summary>
    public class Weather
    {
        #region Static Methods

        /// <summary>
        /// Configure the RSS url for Weather
        /// </summary>
        /// <param name="force">Configure even if url exists</param>
        /// <returns>RSS Url</returns>
        public static string Configure(bool force)
        {
            // A null or empty stored url, or force being true, sends control through the dialog
            // below.
            string url = ConfigProvider.GetConfig(ConfigProvider.AppPath + @"\cfg\weather.xml", "RSSUrl");
            if (url == null || url == "" || force)
            {
                WeatherConfig weatherConfig = new WeatherConfig();
                // The dialog is modal; its RssUrl and UseCelcius are read only after it closes.
                weatherConfig.ShowDialog();
                // A blank url from the dialog returns "" and saves nothing; with force set this
                // happens even when a url was already stored.
                if (weatherConfig.RssUrl == null || weatherConfig.RssUrl == "")
                {
                    weatherConfig.Dispose();
                    return "";
                }
                url = weatherConfig.RssUrl;
                // Units are saved as a single letter, "c" for Celsius and "f" otherwise, which Get
                // later puts into the url.
                ConfigProvider.SaveConfig(ConfigProvider.AppPath + @"\cfg\weather.xml", "RSSUrl", weatherConfig.RssUrl);
                ConfigProvider.SaveConfig(ConfigProvider.AppPath + @"\cfg\weather.xml", "Units",
                                          weatherConfig.UseCelcius ? "c" : "f");
                weatherConfig.Dispose();
            }
            return url;
        }

        /// <summary>
        /// Get the weather info
        /// </summary>
        /// <returns>Weather Info</returns>
        public static string Get()
        {
            // Configure may open the settings dialog here when no url is stored yet.
            string url = Configure(false);
            if (url == "")
            {
                return "";
            }
            XmlTextReader textReader = null;
            WebResponse webResponse = null;
            WeatherInfo w = new WeatherInfo();
            try
            {
                string units = ConfigProvider.GetConfig(ConfigProvider.AppPath + @"\cfg\weather.xml", "Units");
                // Three cases follow. With a stored unit and no '&u=', the unit is appended, so
                // "...?w=1" with "c" becomes "...?w=1&u=c". With a stored unit and '&u=' present,
                // the url's final character is replaced, so "...&u=f" becomes "...&u=c". With no
                // stored unit and no '&u=', "&u=f" is appended. A url that already has '&u=' but
                // no stored unit is left as it is.
                int pos = url.IndexOf("&u=");
                if (units != "")
                {
                    if (pos == -1)
                    {
                        url = url + "&u=" + units;
                    }
                    else
                    {
                        url = url.Substring(0, url.Length - 1) + units;
                    }
                }
                else if (pos == -1)
                {
                    url += "&u=f";
                }
                // The response stream goes straight into the XML reader, and both are closed in
                // the finally block.
                webResponse = WebRequest.Create(url).GetResponse();
                textReader = new XmlTextReader(webResponse.GetResponseStream());
                // With no resolver, external resources named in the feed are not fetched.
                textReader.XmlResolver = null;
                while (textReader.Read())
                {
                    if (textReader.EOF) break;
                    // Each branch matches an element by its prefixed name and copies named
                    // attributes into w; apart from forecast, a later element of the same name
                    // overwrites earlier values.
                    if (textReader.Name == "yweather:location")
                    {
                        // Location is built as city then country, e.g. "Paris, FR".
                        textReader.MoveToAttribute("city");
                        w.Location = textReader.Value;
                        textReader.MoveToAttribute("country");
                        w.Location += ", " + textReader.Value;
                    }
                    else if (textReader.Name == "yweather:units")
                    {
                        textReader.MoveToAttribute("temperature");
                        w.TempUnit = textReader.Value;
                        textReader.MoveToAttribute("distance");
                        w.DistanceUnit = textReader.Value;
                        textReader.MoveToAttribute("pressure");
                        w.PressureUnit = textReader.Value;
                        textReader.MoveToAttribute("speed");
                        w.SpeedUnit = textReader.Value;

                    }
                    else if (textReader.Name == "yweather:atmosphere")
                    {
                        textReader.MoveToAttribute("humidity");
                        w.Humidity = textReader.Value;
                        textReader.MoveToAttribute("visibility");
                        w.Visibility = textReader.Value;
                        textReader.MoveToAttribute("pressure");
                        w.Pressure = textReader.Value;
                    }
                    else if (textReader.Name == "yweather:condition")
                    {
                        textReader.MoveToAttribute("text");
                        w.Condition = textReader.Value;
                        textReader.MoveToAttribute("code");
                        w.ConditionCode = textReader.Value;
                        textReader.MoveToAttribute("temp");
                        w.CurrentTemp = textReader.Value;
                    }
                    else if (textReader.Name == "yweather:forecast" && w.MaxTemp == null)
                    {
                        textReader.MoveToAttribute("low");
                        w.MinTemp = textReader.Value;
                        textReader.MoveToAttribute("high");
                        w.MaxTemp = textReader.Value;
                        textReader.MoveToAttribute("text");
                        w.FCondition = textReader.Value;
                        textReader.MoveToAttribute("code");
                        w.FConditionCode = textReader.Value;
                    }
                    else if (textReader.Name == "yweather:wind")
                    {
                        textReader.MoveToAttribute("speed");
                        w.WindSpeed = textReader.Value;
                        textReader.MoveToAttribute("direction");
                        w.WindDirection = textReader.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is shown but not rethrown, so fields parsed before it still reach
                // ToString; if the location was never reached, the result is "".
                FMessageBox.Show(ex.Message);
            }
            finally
            {
                if (textReader != null)
                {
                    textReader.Close();
                }
                textReader = null;
                if (webResponse != null)
                {
                    webResponse.Close();
                }
                webResponse = null;
            }
            return w.ToString();
        }

        #endregion
    }

    /// <summary>
    /// Summary description for WeatherInfo.
    /// </summary>
    public class WeatherInfo
    {
        #region Public Variables

        /// <summary>
        /// Location
        /// </summary>
        public string Location;

        /// <summary>
        /// Current temperature
        /// </summary>
        public string CurrentTemp;

        /// <summary>
        /// Maximum temperature
        /// </summary>
        public string MaxTemp;

        /// <summary>
        /// Minimum temperature
        /// </summary>
        public string MinTemp;

        /// <summary>
        /// Temperature Unit
        /// </summary>
        public string TempUnit;

        /// <summary>
        /// Distance Unit
        /// </summary>
        public string DistanceUnit;

        /// <summary>
        /// Pressure Unit
        /// </summary>
        public string PressureUnit;

        /// <summary>
        /// Speed Unit
        /// </summary>
        public string SpeedUnit;

        /// <summary>
        /// Wind Speed 
        /// </summary>
        public string WindSpeed;

        /// <summary>
        /// Wind Direction
        /// </summary>
        public string WindDirection;

        /// <summary>
        /// Humidity
        /// </summary>
        public string Humidity;

        /// <summary>
        /// Visibility
        /// </summary>
        public string Visibility;

        /// <summary>
        /// Pressure
        /// </summary>
        public string Pressure;
        /// <summary>
        /// Weather condition
        /// </summary>
        public string Condition;

        /// <summary>
        /// ConditionCode
        /// </summary>
        public string ConditionCode;

        /// <summary>
        /// Forecast Condition
        /// </summary>
        public string FCondition;

        /// <summary>
        /// Forecast ConditionCode
        /// </summary>
        public string FConditionCode;

        #endregion

        #region Public Method

        /// <summary>
        /// ToString
        /// </summary>
        /// <returns>String representing weather</returns>
        public override String ToString()
        {
            // A null Location is treated as no data, giving an empty string rather than a row of
            // separators.
            if (Location == null)
            {
                return "";
            }
            // Seventeen fields are joined by '|' in this fixed order, so each value's position
            // identifies it. A null field leaves an empty slot, e.g. "Paris, FR|18||12|..." when
            // MaxTemp is missing. The 100 is only a starting capacity.
            StringBuilder s = new StringBuilder(100);
            s.Append(Location);
            s.Append('|');
            s.Append(CurrentTemp);
            s.Append('|');
            s.Append(MaxTemp);
            s.Append('|');
            s.Append(MinTemp);
            s.Append('|');
            s.Append(TempUnit);
            s.Append('|');
            s.Append(DistanceUnit);
            s.Append('|');
            s.Append(PressureUnit);
            s.Append('|');
            s.Append(SpeedUnit);
            s.Append('|');
            s.Append(WindSpeed);
            s.Append('|');
            s.Append(WindDirection);
            s.Append('|');
            s.Append(Humidity);
            s.Append('|');
            s.Append(Visibility);
            s.Append('|');
            s.Append(Pressure);
            s.Append('|');
            s.Append(Condition);
            s.Append('|');
            s.Append(ConditionCode);
            s.Append('|');
            s.Append(FCondition);
            s.Append('|');
            // No separator follows the last field, so a full result holds exactly 16 '|'
            // characters unless a value itself contains one.
            s.Append(FConditionCode);
            return s.ToString();
        }

        #endregion
    }
}
