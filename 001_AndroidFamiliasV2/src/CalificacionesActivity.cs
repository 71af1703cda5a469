/*
 * Android activity that shows a selected child's grades for one evaluation period at a time, using
 * the shared StaticMainViewModel for the user, the child and the data requests. OnCreate sets up
 * the action bar and views, then getEvaluaciones loads the periods, picks one, and calls
 * getCalificaciones to fill the subject list. Tapping a subject fills a second list with that
 * subject's gradebook entries, and back returns to the subject list by reloading it. mIsLoading
 * blocks back and resume reloads while a request runs. putRoseton decides which banner is visible
 * and hides the loading view once a list is ready.
 */
using Android.App;
using Android.OS;
using Android.Widget;
using Android.Views;
using Android.Content.PM;
using EvteNix.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Graphics;
using System;
using System.Linq;
using Android.Text;
using Android.Support.V4.App;
using Android.Content;

namespace AndroidFamiliasV2
{
        /// <summary>
        /// The Adapter for the ListView for when an Incidencia is added
        /// </summary>
        class IncidenciasListAddedAdapter : BaseAdapter
    {
        Context mContext;
        public List<IncidenciasAlumno> mIncidencias;
        /// <summary>
        /// Stores the caller's list reference without copying it, so Count and GetView read that
        /// same list.
        /// </summary>
        public IncidenciasListAddedAdapter(Context context, List<IncidenciasAlumno> incidenciasList) : base()
        {
            mContext = context;
            mIncidencias = incidenciasList;
        }

        /// <summary>
        /// The row id is simply the row position.
        /// </summary>
        public override long GetItemId(int position)
        {
            return position;
        }

        /// <summary>
        /// Returns no item; code that needs a row's data reads mIncidencias by position instead.
        /// </summary>
        public override Java.Lang.Object GetItem(int position)
        {
            return null;
        }

        public override int Count
        {
            get
            {
                return mIncidencias.Count();
            }
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // A new row is inflated on every call and convertView is ignored, so rows are never
            // recycled.
            convertView = (mContext.GetSystemService(Context.LayoutInflaterService) as LayoutInflater).Inflate(Resource.Layout.calificacionescalificacionlayout, null);
            var modelo = mIncidencias.ElementAt(position);

            // Hides the header text and the spacer from the shared row layout, which this list
            // does not use.
            convertView.FindViewById<TextView>(Resource.Id.textViewListItemModelSeguimiento).Visibility = ViewStates.Gone;

            convertView.FindViewById<Android.Support.V4.Widget.Space>(Resource.Id.spaceCalificaciones).Visibility = ViewStates.Gone;

            // For example, IncidenciaNombre "A" and MateriaNombre "B" give the line "A: B".
            convertView.FindViewById<TextView>(Resource.Id.textViewListItemModelSeguimientoMateria).Text = modelo.IncidenciaNombre + ": " + modelo.MateriaNombre;

            // Html.FromHtml is used so that only the localized label before the colon is bold; the
            // name is appended after it in normal weight.
            convertView.FindViewById<TextView>(Resource.Id.textViewListItemModelSeguimientoProfesor).TextFormatted = Html.FromHtml("<b>" + mContext.GetString(Resource.String.profesor) + ": </b>" + modelo.ProfesorNombreApellidos);

            // Shows the date without its time, then " - " and the formatted start hour.
            convertView.FindViewById<TextView>(Resource.Id.textViewListItemModelSeguimientoFecha).Text = DateHelper.FormatDateTimeWithoutHour(modelo.Fecha) + " - " + modelo.HoraInicioFormat;

            return convertView;
        }
    }
    /// <summary>
    /// Adapter for the ListView with the Materias
    /// </summary>
    class CalificacionesMateriasListAdapter : BaseAdapter
    {
        Context mContext;
        public List<ModeloCalificacionesAlumnoEvaluacionMovilidad> mCalificaciones;

        public CalificacionesMateriasListAdapter(Context context, List<ModeloCalificacionesAlumnoEvaluacionMovilidad> calificacionesList) : base()
        {
            mContext = context;
            mCalificaciones = calificacionesList;
        }

        public override long GetItemId(int position)
        {
            // Every row reports id 0, so ids cannot tell rows apart.
            return 0;
        }

        /// <summary>
        /// Swaps in a new list and calls NotifyDataSetChanged so the ListView redraws;
        /// getCalificaciones uses this to keep one adapter across reloads.
        /// </summary>
        public void setCalificaciones(List<ModeloCalificacionesAlumnoEvaluacionMovilidad> calificacionesList)
        {
            mCalificaciones = calificacionesList;
            NotifyDataSetChanged();
        }

        /// <summary>
        /// Returns no item; OnListItemClick reads mCalificaciones directly by position.
        /// </summary>
        public override Java.Lang.Object GetItem(int position)
        {
            return null;
        }

        public override int Count
        {
            get
            {
                return mCalificaciones.Count();
            }
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // Recycled rows are reused, so every field set below is written on each call to avoid
            // showing stale values.
            if (convertView == null)
            {
                convertView = (mContext.GetSystemService(Context.LayoutInflaterService) as LayoutInflater).Inflate(Resource.Layout.calificacionesmateriaslayout, null);
            }

            var calificacion = mCalificaciones.ElementAt(position);
            string materiaNombre = calificacion.NombreMateriaSangria;
            // Appends the count of new grades when it is non-zero: "Lengua" with 3 new becomes
            // "Lengua (3)" in bold, while 0 leaves plain "Lengua".
            if (calificacion.TotalNuevasCalificaciones != 0)
            {
                materiaNombre += " (" + calificacion.TotalNuevasCalificaciones + ")";
            }
            convertView.FindViewById<TextView>(Resource.Id.textViewListItemCalificacionesMateria).Text = materiaNombre;
            // The typeface is set in both cases so that a recycled row that was bold does not stay
            // bold.
            convertView.FindViewById<TextView>(Resource.Id.textViewListItemCalificacionesMateria).Typeface = (calificacion.TotalNuevasCalificaciones != 0 ? Typeface.DefaultBold : Typeface.Default);

            return convertView;
        }
    }

    /// <summary>
    /// Adapter for the ListView with the Calificaciones
    /// </summary>
    class CalificacionesCalificacionListAdapter : BaseAdapter
    {
        Context mContext;
        public List<CalificacionesCuadernoMateria> mCalificaciones;

        public CalificacionesCalificacionListAdapter(Context context, List<CalificacionesCuadernoMateria> calificacionesList) : base()
        {
            mContext = context;
            mCalificaciones = calificacionesList;
        }

        public override long GetItemId(int position)
        {
            // Every row reports id 0.
            return 0;
        }

        public override Java.Lang.Object GetItem(int position)
        {
            return null;
        }

        public override int Count
        {
            get
            {
                return mCalificaciones.Count();
            }
        }

        /// <summary>
        /// Each row shows the entry's name beside its grade text, and both are reset to the normal
        /// typeface because rows are recycled.
        /// </summary>
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            if (convertView == null)
            {
                convertView = (mContext.GetSystemService(Context.LayoutInflaterService) as LayoutInflater).Inflate(Resource.Layout.personalizacioncalificacioneslayout, null);
            }

            var calificacion = mCalificaciones.ElementAt(position);
            convertView.FindViewById<TextView>(Resource.Id.textViewListPersonalizarNombreEvaluacion).Text = calificacion.Nombre;
            convertView.FindViewById<TextView>(Resource.Id.textViewListPersonalizarSeccion).Text = calificacion.Calificacion;

            convertView.FindViewById<TextView>(Resource.Id.textViewListPersonalizarNombreEvaluacion).Typeface = Typeface.Default;
            convertView.FindViewById<TextView>(Resource.Id.textViewListPersonalizarSeccion).Typeface = Typeface.Default;

            return convertView;
        }
    }


    /// <summary>
    /// Activity for Calificaciones
    /// </summary>
    [Activity(Theme = "@style/educamos_phone_style", ScreenOrientation = ScreenOrientation.Portrait)]
    public class CalificacionesActivity : Activity
    {
        ListView mCalificacionesList;
        ListView mDetalleNotasList;
        View mLoading;
        /// <summary>
        /// True while getEvaluaciones or getCalificaciones is running; OnBackPressed and OnResume
        /// check it before doing anything.
        /// </summary>
        public bool mIsLoading;

        /// <summary>
        /// The period whose grades are shown; back navigation and OnResume reload grades for it.
        /// </summary>
        private ModeloEvaluacionesAlumnoCalificacionesMovilidad mLastEvaluacionSelected;
        /// <summary>
        /// Stays false until the first OnResume has run, so the resume that follows OnCreate does
        /// not start a second load.
        /// </summary>
        private bool mIsDoOnResume;

        /// <summary>
        /// setupViews must run before getEvaluaciones, which uses mLoading and both lists. The
        /// returned Task is not awaited, so OnCreate returns at the first await while loading
        /// continues.
        /// </summary>
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.calificaciones);

            configureActionbar();
            setupViews();

            getEvaluaciones();
        }

        public void setupViews()
        {
            mCalificacionesList = FindViewById<ListView>(Resource.Id.listViewCalificacionesMaterias);
            mCalificacionesList.ItemClick += OnListItemClick;
            mDetalleNotasList = FindViewById<ListView>(Resource.Id.listViewCalificacionesDetalleNotas);
            mLoading = FindViewById(Resource.Id.relativelayoutRoseton);

            // The period picker opens only while the detail list is hidden and the child has at
            // least one evaluation.
            FindViewById(Resource.Id.linearlayoutCalificacionesSeller).Click += delegate
            {
                if (mDetalleNotasList.Visibility != ViewStates.Visible && StaticMainViewModel.mainViewModel.HijoSelected.Evaluaciones != null && 0 < StaticMainViewModel.mainViewModel.HijoSelected.Evaluaciones.Count)
                {
                    // Items are added in the same order as Evaluaciones, so the index the dialog
                    // reports in ListClicked maps straight back to ElementAt.
                    ArrayAdapter<string> arrayAdapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SelectDialogSingleChoice);
                    foreach (var evaluacion in StaticMainViewModel.mainViewModel.HijoSelected.Evaluaciones)
                    {
                        arrayAdapter.Add(evaluacion.NombreEvaluacion);
                    }

                    var builder = new AlertDialog.Builder(this);
                    builder.SetTitle(Resource.String.evaluacion);
                    builder.SetAdapter(arrayAdapter, ListClicked);

                    builder.SetPositiveButton(Resource.String.atras, delegate { });
                    // The dialog cannot be cancelled; it closes only through the back button or by
                    // picking a period.
                    builder.SetCancelable(false);
                    builder.Show();
                }
            };
        }

        /// <summary>
        /// args.Which is the picked row's index. The subject list is hidden until getCalificaciones
        /// shows it again for the new period.
        /// </summary>
        void ListClicked(object sender, DialogClickEventArgs args)
        {
            mLastEvaluacionSelected = StaticMainViewModel.mainViewModel.HijoSelected.Evaluaciones.ElementAt(args.Which);
            mCalificacionesList.Visibility = ViewStates.Gone;
            configureEvaluacionSelected();
            getCalificaciones();
        }

        public void configureActionbar()
        {
            // ShowCustom replaces the standard title with the inflated custom layout set on the
            // next line.
            ActionBar.DisplayOptions = ActionBarDisplayOptions.ShowCustom;
            ActionBar.SetCustomView(Resource.Layout.actionbarlayout);

            ((RelativeLayout)ActionBar.CustomView).FindViewById<TextView>(Resource.Id.textViewActionbarTitle).Text = GetString(Resource.String.notas);
            ((RelativeLayout)ActionBar.CustomView).FindViewById<TextView>(Resource.Id.textViewActionbarTitle).Typeface = Typeface.DefaultBold;
            // The child's name is shown as a subtitle only when a child is selected and the user
            // is not a student.
            if (StaticMainViewModel.mainViewModel.HijoSelected != null && !StaticMainViewModel.mainViewModel.Usuario.EsAlumno)
            {
                ((RelativeLayout)ActionBar.CustomView).FindViewById<TextView>(Resource.Id.textViewActionbarSubtitle).Text = StaticMainViewModel.mainViewModel.HijoSelected.Nombre;
                ((RelativeLayout)ActionBar.CustomView).FindViewById<TextView>(Resource.Id.textViewActionbarSubtitle).Visibility = ViewStates.Visible;
            }
            ((RelativeLayout)ActionBar.CustomView).FindViewById(Resource.Id.imageViewActionbarMensajes).Visibility = ViewStates.Gone;
            ((RelativeLayout)ActionBar.CustomView).FindViewById(Resource.Id.imageviewActionbarMail).Visibility = ViewStates.Gone;

            ((RelativeLayout)ActionBar.CustomView).FindViewById(Resource.Id.imageViewActionbarArrow).Visibility = ViewStates.Visible;
            ((RelativeLayout)ActionBar.CustomView).FindViewById(Resource.Id.imageViewActionbarArrow).Click += delegate
            {
                // The arrow reuses OnBackPressed, so it follows the same loading and navigation
                // rules.
                OnBackPressed();
            };
        }

        public override void OnBackPressed()
        {
            // While a load is running the back press is ignored entirely.
            if (!mIsLoading)
            {
                // From the detail list, back returns to the subject list of the last period and
                // reloads it. Otherwise the selected child is cleared before the activity is left.
                if (mDetalleNotasList.Visibility == ViewStates.Visible && mLastEvaluacionSelected != null)
                {
                    FindViewById(Resource.Id.linearlayoutErrorCalificacion).Visibility = ViewStates.Invisible;
                    mDetalleNotasList.Visibility = ViewStates.Gone;
                    mCalificacionesList.Visibility = ViewStates.Invisible;
                    mLoading.Visibility = ViewStates.Visible;
                    configureEvaluacionSelected();
                    // putRoseton shows the current subject list right away, then getCalificaciones
                    // shows the loading view again until the new data arrive.
                    putRoseton(mCalificacionesList);
                    getCalificaciones();
                }
                else
                {
                    StaticMainViewModel.mainViewModel.HijoSelected = null;
                    base.OnBackPressed();
                }
            }            
        }

        public async Task getEvaluaciones()
        {
            mIsLoading = true;

            mLoading.Visibility = ViewStates.Visible;
            // The last argument is true when there is no internet connection, which is what makes
            // the request offline.
            var evaluaciones = await StaticMainViewModel.mainViewModel.ObtenerEvaluacionesAlumno(StaticMainViewModel.mainViewModel.HijoSelected.PersonaId, StaticMainViewModel.mainViewModel.Usuario, !InternetHelper.checkInternet(this));

            if (evaluaciones != null && 0 < evaluaciones.Count)
            {
                // Starts with the first period and the loop then picks each active one, so the
                // last active period wins: with A inactive, B active and C active it picks C, and
                // with none active it keeps A.
                mLastEvaluacionSelected = evaluaciones.ElementAt(0);

                for (int i = 0; i < evaluaciones.Count; i++)
                {
                    if (evaluaciones.ElementAt(i).Activa)
                    {
                        mLastEvaluacionSelected = evaluaciones.ElementAt(i);
                    }
                }

                // The header shows the chosen period before its grades are requested.
                configureEvaluacionSelected();
                await getCalificaciones();
            }
            else
            {
                // A null or empty result hides the loading view and shows the shared error
                // message.
                mLoading.Visibility = ViewStates.Gone;
                FindViewById(Resource.Id.linearlayoutErrorCalificacion).Visibility = ViewStates.Visible;
                FindViewById<TextView>(Resource.Id.textViewErrorCalificacion).Text = this.GetString(Resource.String.no_hay_evaluaciones);
            }
            
            mIsLoading = false;           
        }

        public async Task getCalificaciones()
        {
            mIsLoading = true;
            mLoading.Visibility = ViewStates.Visible;

            // Clears the error and both banners before the request so they do not show over the
            // loading view.
            FindViewById(Resource.Id.linearlayoutErrorCalificacion).Visibility = ViewStates.Invisible;
            FindViewById(Resource.Id.AutoAvalWarning).Visibility = ViewStates.Invisible;
            FindViewById(Resource.Id.relativelayoutMensualRevision).Visibility = ViewStates.Invisible;

            // The ?. operator passes a null EvaluacionId when no period is selected.
            var calificaciones = await StaticMainViewModel.mainViewModel.getCalificacionesEvaluacion(StaticMainViewModel.mainViewModel.HijoSelected.PersonaId, mLastEvaluacionSelected?.EvaluacionId, StaticMainViewModel.mainViewModel.Usuario, !InternetHelper.checkInternet(this));

            if (calificaciones != null && 0 < calificaciones.Count)
            {
                // The list stays hidden while its data are replaced; putRoseton then reveals it.
                // The first load creates the adapter and later loads reuse it through
                // setCalificaciones.
                mCalificacionesList.Visibility = ViewStates.Invisible;
                if (mCalificacionesList.Adapter == null)
                {
                    mCalificacionesList.Adapter = new CalificacionesMateriasListAdapter(this, calificaciones.ToList());
                }
                else
                {
                    ((CalificacionesMateriasListAdapter)mCalificacionesList.Adapter).setCalificaciones(calificaciones.ToList());
                }
                
                putRoseton(mCalificacionesList);
            }
            else
            {
                // With no grades the list stays hidden and only the error message is shown; the
                // adapter keeps its earlier data.
                mLoading.Visibility = ViewStates.Gone;
                mCalificacionesList.Visibility = ViewStates.Invisible;
                FindViewById(Resource.Id.linearlayoutErrorCalificacion).Visibility = ViewStates.Visible;
                FindViewById<TextView>(Resource.Id.textViewErrorCalificacion).Text = this.GetString(Resource.String.no_hay_evaluaciones);
            }

            mIsLoading = false;
        }

        /// <summary>
        /// Reads the tapped subject from the adapter's public list because GetItem returns null. It
        /// shows the detail list, or the error message when the subject has no entries.
        /// </summary>
        public void OnListItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            var adapter = (mCalificacionesList.Adapter as CalificacionesMateriasListAdapter);
            var calificacionMateria = adapter.mCalificaciones.ElementAt(e.Position);

            mLoading.Visibility = ViewStates.Visible;
            mDetalleNotasList.Visibility = ViewStates.Invisible;
            mCalificacionesList.Visibility = ViewStates.Invisible;
            if (calificacionMateria.CalificacionesCuadernoMateria != null && 0 < calificacionMateria.CalificacionesCuadernoMateria.Count)
            {
                // A new adapter is built for each tapped subject, so the detail list always holds
                // that subject's entries only.
                mDetalleNotasList.Adapter = new CalificacionesCalificacionListAdapter(this, calificacionMateria.CalificacionesCuadernoMateria);
                putRoseton(mDetalleNotasList);
            }
            else
            {
                // Removing the adapter clears the rows left from a subject viewed earlier.
                mDetalleNotasList.Adapter = null;
                mLoading.Visibility = ViewStates.Gone;
                FindViewById(Resource.Id.linearlayoutErrorCalificacion).Visibility = ViewStates.Visible;
                FindViewById<TextView>(Resource.Id.textViewErrorCalificacion).Text = this.GetString(Resource.String.no_hay_evaluaciones);
            }

            // The title now shows the subject name and the header is hidden;
            // configureEvaluacionSelected restores both when going back.
            FindViewById<TextView>(Resource.Id.textViewPersonalizarTitulo).TextFormatted = Html.FromHtml("<b>" + calificacionMateria.NombreMateria + "</b>");
            FindViewById(Resource.Id.linearlayoutPersonalizarHeader).Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// Does nothing when no period is selected, so the header keeps whatever it showed before.
        /// </summary>
        public void configureEvaluacionSelected()
        {
            if (mLastEvaluacionSelected != null)
            {
                FindViewById<TextView>(Resource.Id.textViewPersonalizarTitulo).TextFormatted = Html.FromHtml("<b>" + mLastEvaluacionSelected.NombreEvaluacion + "</b>");
                FindViewById(Resource.Id.linearlayoutPersonalizarHeader).Visibility = ViewStates.Visible;
            }
        }

        /// <summary>
        /// Exactly one banner ends up visible: AutoAvalWarning for the subject list and
        /// relativelayoutMensualRevision for any other list. The loading view is then hidden and
        /// the given list shown.
        /// </summary>
        public void putRoseton(ListView view)
        {
            FindViewById(Resource.Id.AutoAvalWarning).Visibility = ViewStates.Invisible;
            FindViewById(Resource.Id.relativelayoutMensualRevision).Visibility = ViewStates.Invisible;

            FindViewById((view.Id == Resource.Id.listViewCalificacionesMaterias) ?
                Resource.Id.AutoAvalWarning : Resource.Id.relativelayoutMensualRevision).Visibility = ViewStates.Visible;

            mLoading.Visibility = ViewStates.Gone;
            view.Visibility = ViewStates.Visible;
        }

        /// <summary>
        /// Returns false only when the last row is visible and its bottom fits inside
        /// mCalificacionesList's height; otherwise it returns true.
        /// </summary>
        public bool hasListViewScroll(ListView view)
        {
            int lastItem = view.LastVisiblePosition;
            if (lastItem == view.Count - 1 && mCalificacionesList.GetChildAt(lastItem).Bottom <= mCalificacionesList.Height)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Gets called when back from another Activity
        /// </summary>
        protected override void OnResume()
        {
            // Reloads only when no load is running, the first resume has already passed, and the
            // subject list (not the detail list) is on screen.
            if (!mIsLoading && mIsDoOnResume && mDetalleNotasList.Visibility != ViewStates.Visible)
            {
                getCalificaciones();
            }

            // Set after the check, so only resumes after the first one can reload.
            mIsDoOnResume = true;

            base.OnResume();
        }
    }
}
