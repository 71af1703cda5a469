/*
 * Locates and opens downloaded attachments kept in an EducamosFam folder. That folder sits on
 * external storage when it is mounted and under the app's private files directory otherwise.
 * createDedicatedFolder makes the folder and existFile checks for a name inside it, and each
 * re-reads the mount state on every call. The four open methods share one flow: build the file
 * path, check that it exists, then ask the system to view it with a MIME type looked up from its
 * extension. If launching the viewer throws, they show a toast and open a store search; if the
 * file is missing, they show a type-specific alert.
 */
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Webkit;
using Android.Widget;
using EvteNix.Entities;
using Java.IO;
using Java.Lang;

using Android.App;

namespace AndroidFamiliasV2
{
    class FilesHelper
    {

        public static void createDedicatedFolder(Context context)
        {

            // Mkdir creates only the final EducamosFam directory, so the chosen parent (external
            // root or FilesDir) must already exist; an existing folder is left untouched.
            File folder = new File((Android.OS.Environment.ExternalStorageState.Equals(Android.OS.Environment.MediaMounted) ? Android.OS.Environment.ExternalStorageDirectory + "/EducamosFam" : context.FilesDir + "/EducamosFam"));

            if (!folder.Exists())
            {
                folder.Mkdir();
            }
        }

        public static bool existFile(Context context, string file)
        {

            // The storage choice is made again here, so it matches createDedicatedFolder only if
            // the mount state has not changed between calls.
            File fileCheck = new File((Android.OS.Environment.ExternalStorageState.Equals(Android.OS.Environment.MediaMounted) ? Android.OS.Environment.ExternalStorageDirectory + "/EducamosFam/" + file : context.FilesDir + "/EducamosFam/" + file));

            return fileCheck.Exists();
        }

        /// <summary>
        /// The path is built from Activity.FilesDir while existFile gets the same Activity as its
        /// Context, so both resolve the same folder.
        /// </summary>
        public static void openAutorizacionDocumento(Autorizaciones autorizacion, Activity activity)
        {
            File file = new File(Android.OS.Environment.ExternalStorageState.Equals(Android.OS.Environment.MediaMounted) ? Android.OS.Environment.ExternalStorageDirectory + "/EducamosFam/" + autorizacion.RutaAdjunto : activity.FilesDir + "/EducamosFam/" + autorizacion.RutaAdjunto);
            // The extension is the text after the last dot, e.g. "nota.pdf" gives "pdf"; with no
            // dot LastIndexOf returns -1, so the whole name is used. It only feeds the store
            // search in the catch block.
            string extension = (autorizacion.RutaAdjunto.Substring(autorizacion.RutaAdjunto.LastIndexOf(".") + 1));
            if (existFile(activity, autorizacion.RutaAdjunto))
            {
                try
                {
                    Intent intent = new Intent(Intent.ActionView);
                    Uri uri = Uri.FromFile(file);
                    // The extension is derived again from the file URI and mapped to a MIME type;
                    // for an extension the map does not know, GetMimeTypeFromExtension returns
                    // null and the intent carries no type.
                    string extFileStr = MimeTypeMap.GetFileExtensionFromUrl(uri.ToString());
                    string mimeTypeStr = MimeTypeMap.Singleton.GetMimeTypeFromExtension(extFileStr);
                    intent.SetDataAndType(uri, mimeTypeStr);
                    // SetFlags replaces all flags on the intent instead of adding to them, leaving
                    // ExcludeFromRecents as the only one.
                    intent.SetFlags(ActivityFlags.ExcludeFromRecents);

                    activity.StartActivity(intent);
                }
                catch (System.Exception)
                {
                    // Any exception from building or launching the viewer intent, such as no
                    // installed app handling the type, lands here; the user is told no reader is
                    // available and sent to a store search for the extension.
                    Toast.MakeText(activity, activity.GetString(Resource.String.txtNoPdfReader), ToastLength.Long).Show();

                    activity.StartActivity(new Intent(Intent.ActionView, Uri.Parse("https://play.google.com/store/search?q=" + extension.Replace("application/",""))));

                }
            }
            else
            {

                // Reached when the attachment has not been downloaded into the folder; nothing is
                // opened.
                AlertHelper.showGeneralAlertDialog(activity, Resource.String.autorizacionWithNoDownload, Resource.String.accept, Resource.String.exception);

            }
        }
        public static async void openAviso(Avisos aviso, Activity activity)
        {
            var personaId = StaticMainViewModel.mainViewModel.HijoSelected.PersonaId;
            // Same path, existence check and viewer launch as openAutorizacionDocumento, keyed on
            // the notice's RutaAdjunto.
            File file = new File(Android.OS.Environment.ExternalStorageState.Equals(Android.OS.Environment.MediaMounted) ? Android.OS.Environment.ExternalStorageDirectory + "/EducamosFam/" + aviso.RutaAdjunto : activity.FilesDir + "/EducamosFam/" + aviso.RutaAdjunto);
            string extension = (aviso.RutaAdjunto.Substring(aviso.RutaAdjunto.LastIndexOf(".") + 1));
            if (existFile(activity, aviso.RutaAdjunto))
            {
                try
                {
                    Intent intent = new Intent(Intent.ActionView);
                    Uri uri = Uri.FromFile(file);
                    string extFileStr = MimeTypeMap.GetFileExtensionFromUrl(uri.ToString());
                    string mimeTypeStr = MimeTypeMap.Singleton.GetMimeTypeFromExtension(extFileStr);
                    intent.SetDataAndType(uri, mimeTypeStr);
                    intent.SetFlags(ActivityFlags.ExcludeFromRecents);

                    activity.StartActivity(intent);
                }
                catch (System.Exception)
                {
                    Toast.MakeText(activity, activity.GetString(Resource.String.txtNoPdfReader), ToastLength.Long).Show();

                    activity.StartActivity(new Intent(Intent.ActionView, Uri.Parse("https://play.google.com/store/search?q=" + extension.Replace("application/", ""))));

                }
            }
            else
            {
                AlertHelper.showGeneralAlertDialog(activity, Resource.String.avisoWithNoDownload, Resource.String.accept, Resource.String.exception);
            }
        }

        public static async void openBoletin(Boletines boletin, Activity activity)
        {
            var personaId = StaticMainViewModel.mainViewModel.HijoSelected.PersonaId;
            // Bulletins are located by NombreFichero instead of a RutaAdjunto path.
            File file = new File(Android.OS.Environment.ExternalStorageState.Equals(Android.OS.Environment.MediaMounted) ? Android.OS.Environment.ExternalStorageDirectory + "/EducamosFam/" + boletin.NombreFichero : activity.FilesDir + "/EducamosFam/" + boletin.NombreFichero);
            string extension = (boletin.NombreFichero.Substring(boletin.NombreFichero.LastIndexOf(".") + 1));
            if (existFile(activity, boletin.NombreFichero))
            {
                try
                {
                    Intent intent = new Intent(Intent.ActionView);
                    Uri uri = Uri.FromFile(file);
                    string extFileStr = MimeTypeMap.GetFileExtensionFromUrl(uri.ToString());
                    string mimeTypeStr = MimeTypeMap.Singleton.GetMimeTypeFromExtension(extFileStr);
                    
                    intent.SetDataAndType(uri, mimeTypeStr);
                    intent.SetFlags(ActivityFlags.ExcludeFromRecents);
                    
                    activity.StartActivity(intent);
                }
                catch (System.Exception)
                {
                    Toast.MakeText(activity, activity.GetString(Resource.String.txtNoPdfReader), ToastLength.Long).Show();

                    activity.StartActivity(new Intent(Intent.ActionView, Uri.Parse("https://play.google.com/store/search?q=" + extension.Replace("application/", ""))));

                }
            }
            else
            {
                // A missing bulletin gets the LATAM wording when the user's IdiomaId is listed in
                // Constants.idLangsLATAM, and the general wording otherwise.
                if (Constants.idLangsLATAM.Contains(StaticMainViewModel.mainViewModel.Usuario.IdiomaId))
                {
                    AlertHelper.showGeneralAlertDialog(activity, Resource.String.boletinWithNoDownloadLATAM, Resource.String.accept, Resource.String.exception);
                }
                else
                {
                    AlertHelper.showGeneralAlertDialog(activity, Resource.String.boletinWithNoDownload, Resource.String.accept, Resource.String.exception);
                }
            }


        }

        public static async void openCircular(Circulares circular, Activity activity)
        {
            var personaId = StaticMainViewModel.mainViewModel.HijoSelected.PersonaId;
            // Circulars are located by their Fichero name; the rest follows the same flow as the
            // other open methods.
            File file = new File(Android.OS.Environment.ExternalStorageState.Equals(Android.OS.Environment.MediaMounted) ? Android.OS.Environment.ExternalStorageDirectory + "/EducamosFam/" + circular.Fichero : activity.FilesDir + "/EducamosFam/" + circular.Fichero);
            string extension = (circular.Fichero.Substring(circular.Fichero.LastIndexOf(".") + 1));
            if (existFile(activity, circular.Fichero))
            {
                try
                {
                    Intent intent = new Intent(Intent.ActionView);
                    Uri uri = Uri.FromFile(file);
                    string extFileStr = MimeTypeMap.GetFileExtensionFromUrl(uri.ToString());
                    string mimeTypeStr = MimeTypeMap.Singleton.GetMimeTypeFromExtension(extFileStr);
                    intent.SetDataAndType(uri, mimeTypeStr);
                    intent.SetFlags(ActivityFlags.ExcludeFromRecents);
                    activity.StartActivity(intent);
                }
                catch (System.Exception)
                {
                    Toast.MakeText(activity, activity.GetString(Resource.String.txtNoPdfReader), ToastLength.Long).Show();

                    activity.StartActivity(new Intent(Intent.ActionView, Uri.Parse("https://play.google.com/store/search?q=" + extension.Replace("application/", ""))));

                }
            }
            else
            {
                AlertHelper.showGeneralAlertDialog(activity, Resource.String.circularWithNoDownload, Resource.String.accept, Resource.String.exception);
            }
        }

    }


}
