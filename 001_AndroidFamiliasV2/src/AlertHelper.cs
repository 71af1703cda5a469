/*
 * Static helpers that build and show non-cancelable AlertDialogs on a given Context, taking
 * resource ids for title, message and button text. Most show a single dismiss button. One has no
 * buttons, one depends on flags of the logged-in user, and one confirms removing a school from an
 * AjustesActivity and then refreshes that screen. User state and follow-up actions come from the
 * shared StaticMainViewModel.mainViewModel.
 */
using System;
using Android.App;
using Android.Content;
using EvteNix.Entities;
using System.Threading.Tasks;

namespace AndroidFamiliasV2
{
    class AlertHelper
    {
        

        /// <summary>
        /// Same as showGeneralAlertDialog, except the message is passed as ready text instead of a
        /// string resource id; the empty click handler leaves only the default dismiss on tap.
        /// </summary>
        public static void showGeneralAlertDialogText(Context context, string message,int acceptMessage, int title)

        {
            new AlertDialog.Builder(context)
                            .SetTitle(title)
                            .SetMessage(message)
                            .SetPositiveButton(acceptMessage, new EventHandler<DialogClickEventArgs>((e, v) => { 
                                
                            }))
                            .SetCancelable(false)
                            .Show();
        }

        public static void showAlertMessages(Context context)

        {
            // The notice shows only when a user is loaded and AvisoMensajesVisto is false; with no
            // user loaded nothing is shown.
            if (StaticMainViewModel.mainViewModel.Usuario != null && !StaticMainViewModel.mainViewModel.Usuario.AvisoMensajesVisto)
            { 
            new AlertDialog.Builder(context)
                            .SetTitle(Resource.String.important)
                            .SetMessage(Resource.String.avisoMensajesMessage)
                            .SetPositiveButton(Resource.String.understood, new EventHandler<DialogClickEventArgs>((e, v) => {
                                // Accepting hands off to eliminarAviso(null) through
                                // guardarMensajeVisto.
                                guardarMensajeVisto();
                            }))
                            .SetCancelable(false)
                            .Show();
            }
        }

        private static async Task guardarMensajeVisto()
        {
            await StaticMainViewModel.mainViewModel.eliminarAviso(null);
        }
        public static void showGeneralAlertDialog(Context context, int message, int acceptMessage, int title)
        
        {
            new AlertDialog.Builder(context)
                            .SetTitle(title)
                            .SetMessage(message)
                            .SetPositiveButton(acceptMessage, new EventHandler<DialogClickEventArgs>((e, v) => {

                            }))
                            .SetCancelable(false)
                            .Show();
        }

        /// <summary>
        /// With no buttons and cancelling disabled, the user cannot close this dialog, and no
        /// reference to it is returned.
        /// </summary>
        public static void showGeneralAlertDialogWithoutButtons(Context context, int message, int title)

        {
 
             new AlertDialog.Builder(context)
                            .SetTitle(title)
                            .SetMessage(message)
                            .SetCancelable(false)
                            .Show();
        }
        public static void showGeneralAlertRemoveSchool(AjustesActivity context)
        {
            new AlertDialog.Builder(context)
                            .SetTitle(Resource.String.confirm)
                            .SetMessage(Resource.String.removeSchoolConfirm)
                            .SetPositiveButton(Resource.String.yes, new EventHandler<DialogClickEventArgs>((e, v) => {

                                // Yes removes the school held in the activity's
                                // mLastSchoolSelected; a false result shows the removeSchoolError
                                // dialog and skips the refresh.
                                if (!StaticMainViewModel.mainViewModel.EliminarUsuarioColegioConfig(context.mLastSchoolSelected))
                                {
                                    showGeneralAlertDialog(context, Resource.String.removeSchoolError, Resource.String.accept, Resource.String.exception);
                                }
                                else
                                {
                                    var usuarios = StaticMainViewModel.mainViewModel.ObtenerUsuariosPersonaLoggeada();
                                    // The activity's school list is refreshed only when the
                                    // logged-in person's users come back non-null; otherwise the
                                    // screen is left as it was.
                                    if (usuarios != null)
                                    {
                                        context.refreshSchools();
                                    }  
                                }
                            }))
                            .SetNegativeButton(Resource.String.no, new EventHandler<DialogClickEventArgs>((e, v) => {})).SetCancelable(false)
                            .Show();
        }
    }


}
