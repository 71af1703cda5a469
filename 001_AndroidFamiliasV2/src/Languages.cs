/*
 * Maps the app's numeric language ids to Java locales in two ways. getLanguageName returns a
 * language's display name in upper case. changeLanguage switches the Context's resources to a
 * locale so later string lookups use it. Both use the ids 1 to 11 but map them differently in
 * places: id 6 names Catalan yet switches to Spanish, and an unknown id names English yet switches
 * to Spanish.
 */
using Android.Content;
using Android.Content.Res;
using Android.Util;
using Java.Util;

namespace AndroidFamiliasV2
{
    public class Languages
    {
        /// <summary>
        /// The name is rendered in the device's default locale, not in the chosen language, and
        /// then upper-cased; e.g. on an English device id 3 gives "CATALAN". Ids 7 to 10 all give
        /// the Spanish name.
        /// </summary>
        public static string getLanguageName(int idioma)
        {
            // Each branch builds a Locale from a two-letter code; the inline comments name the
            // language each id stands for.
            if (idioma == 1)
            {
                // Spanish
                return new Locale("es").DisplayLanguage.ToUpper();
            }
            else if (idioma == 2)
            {
                //English
                return new Locale("en").DisplayLanguage.ToUpper();
            }
            else if (idioma == 3)
            {
                //Catalan
                return new Locale("ca").DisplayLanguage.ToUpper();
            }
            else if (idioma == 4)
            {
                //Basque
                return new Locale("eu").DisplayLanguage.ToUpper();
            }
            else if (idioma == 5)
            {
                //Galician
                return new Locale("gl").DisplayLanguage.ToUpper();
            }
            else if (idioma == 6)
            {
                //Valencian
                return new Locale("ca").DisplayLanguage.ToUpper();
            }
            else if (idioma == 7)
            {
                //Mexico
                return new Locale("es").DisplayLanguage.ToUpper();
            }
            else if (idioma == 8)
            {
                //Argentine
                return new Locale("es").DisplayLanguage.ToUpper();
            }
            else if (idioma == 9)
            {
                //Chile
                return new Locale("es").DisplayLanguage.ToUpper();
            }
            else if (idioma == 10)
            {
                //Colombia
                return new Locale("es").DisplayLanguage.ToUpper();
            }
            else if (idioma == 11)
            {
                //French
                return new Locale("fr").DisplayLanguage.ToUpper();
            }
            else
            {
                // Any id outside 1 to 11, including 0 or negatives, falls back to the English
                // name.
                return new Locale("en").DisplayLanguage.ToUpper();
            };
        }

        /// <summary>
        /// Edits the Configuration taken from the Context's Resources and writes it back with the
        /// current display metrics; only this Context's resources change, so views already inflated
        /// keep their old text.
        /// </summary>
        public static void changeLanguage(Context context, int idioma)
        {
            // res, dm and conf are read once up front and reused by every branch below.
            var res = context.Resources;
            var dm = res.DisplayMetrics;
            var conf = res.Configuration;

            if (idioma == 1)
            {
                // Spanish
                conf.Locale = new Locale("es");
                res.UpdateConfiguration(conf, dm);
            }
            else if (idioma == 2)
            {
                //English
                conf.Locale = new Locale("en");
                res.UpdateConfiguration(conf, dm);
            }
            else if (idioma == 3)
            {
                //Catalan
                conf.Locale = new Locale("ca");
                res.UpdateConfiguration(conf, dm);
            }
            else if (idioma == 4)
            {
                //Basque
                conf.Locale = new Locale("eu");
                res.UpdateConfiguration(conf, dm);
            }
            else if (idioma == 5)
            {
                //Galician
                conf.Locale = new Locale("gl");
                res.UpdateConfiguration(conf, dm);
            }
            else if (idioma == 6)
            {
                //Valencian
                conf.Locale = new Locale("es");
                res.UpdateConfiguration(conf, dm);
            }
            else if (idioma == 7)
            {
                //Mexico
                conf.Locale = new Locale("es"); //for LATAM languages we show spanish language
                // Ids 7 to 10 all share the Spanish locale, so strings for these users come from
                // the Spanish resources.
                res.UpdateConfiguration(conf, dm);
            }
            else if (idioma == 8)
            {
                //Argentine
                conf.Locale = new Locale("es"); //for LATAM languages we show spanish language
                res.UpdateConfiguration(conf, dm);
            }
            else if (idioma == 9)
            {
                //Chile
                conf.Locale = new Locale("es"); //for LATAM languages we show spanish language
                res.UpdateConfiguration(conf, dm);
            }
            else if (idioma == 10)
            {
                //Colombia
                conf.Locale = new Locale("es"); //for LATAM languages we show spanish language
                res.UpdateConfiguration(conf, dm);
            }
            else if (idioma == 11)
            {
                //French
                conf.Locale = new Locale("fr");
                res.UpdateConfiguration(conf, dm);
            }
            else
            {
                // Any id outside 1 to 11 switches the resources to Spanish.
                conf.Locale = new Locale("es");
                res.UpdateConfiguration(conf, dm);
            };
        }

    }
}
