/*
 * Shows the selected child's incidents in a list and lets a permitted guardian justify one or
 * several of them, or report an absence over a date range, through the shared main view model.
 * OnCreate builds the custom action bar, wires the views and loads the list with getIncidencias.
 * The adapter draws each row and sends row clicks to listItemClick, which toggles adapter
 * positions in mIssuesSelected. The action-bar events button then opens one of three panels,
 * chosen by how many positions are selected. Each panel's done button checks its input and calls
 * an async sender, which hides the panel, restores the button and reloads the list. mIsLoading
 * blocks that button and the back key while requests run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using EvteNix.Entities;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Content.PM;
using Android.Webkit;
using Android.Widget;
using Java.Text;
using Java.Util;
using Android.Text;

namespace AndroidFamiliasV2
{
    /// <summary>
    /// Portrait only, so the activity is not recreated by rotation while a panel or dialog is open.
    /// </summary>
    [Activity(Theme = "@style/educamos_phone_style", ScreenOrientation = ScreenOrientation.Portrait)]
    public class IncidenciasActivity : Activity, DatePickerDialog.IOnDateSetListener, TimePickerDialog.IOnTimeSetListener, View.IOnTouchListener
    {
        /// <summary>
        /// Positions in the adapter's current mIncidencias list, in click order, not incident ids.
        /// They only stay valid until the list is replaced, which is why getIncidencias clears
        /// them. The adapter reads this list through its context to tick check boxes.
        /// </summary>
        public List<int> mIssuesSelected = new List<int>();
        /// <summary>
        /// The default range is now to one day later. OnDateSet keeps these times until the time
        /// picker replaces hour and minute and resets seconds to 0.
        /// </summary>
        public DateTime mDateFrom = DateTime.Now;
        public DateTime mDateTo = DateTime.Now.AddDays(1);
        private ListView mIncidenciasList;
        private View mLoading;
        /// <summary>
        /// True while a request or reload runs. The events button and OnBackPressed ignore input
        /// while it is set, and OnResume skips its reload.
        /// </summary>
        public bool mIsLoading = false;
        /// <summary>
        /// Tells the shared date and time callbacks which field is being edited: 0 for the start,
        /// any other value (the handlers use 1) for the end. It must be set before the date picker
        /// is shown, because OnDateSet and OnTimeSet both report to this activity.
        /// </summary>
        public int mDateClicked = 0;
        /// <summary>
        /// False only for the OnResume that follows OnCreate, whose own getIncidencias call already
        /// loads the list, so the first resume does not load it a second time.
        /// </summary>
        private bool mIsDoOnResume = false;

        /// <summary>
        /// The order matters. The layout must exist before configureActionbar and setupViews look
        /// up views, and setupViews must assign mLoading and mIncidenciasList before getIncidencias
        /// uses them.
        /// </summary>
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.Incidencias);
            setStatusBarColor();
            configureActionbar();

            setupViews();

            getIncidencias();
        }

        /// <summary>
        /// Wires the list, the loading view, the four date controls, the three panel done buttons
        /// and the touch handling for nested scrolling.
        /// </summary>
        public void setupViews()
        {
            mIncidenciasList = FindViewById<ListView>(Resource.Id.incidenciasListView);
            mIncidenciasList.ItemClick += OnListItemClick;
            mLoading = FindViewById(Resource.Id.incidencias_list_loading);

            // The date text and the calendar icon for each end open the same picker. The month is
            // passed minus 1 because Android's DatePicker counts months from 0 while DateTime
            // counts from 1, so March (3) goes in as 2.
            FindViewById(Resource.Id.new_incidents_date_from).Click += delegate
            {
                mDateClicked = 0;
                var dialog = new DatePickerDialog(this, this, mDateFrom.Year, mDateFrom.Month - 1, mDateFrom.Day);
                // Not cancelable, so the back key cannot dismiss the picker.
                dialog.SetCancelable(false);
                dialog.Show();
            };

            FindViewById(Resource.Id.new_incidents_date_to).Click += delegate
            {
                mDateClicked = 1;
                var dialog = new DatePickerDialog(this, this, mDateTo.Year, mDateTo.Month - 1, mDateTo.Day);
                dialog.SetCancelable(false);
                dialog.Show();
            };

            FindViewById(Resource.Id.new_incidents_calendar_from).Click += delegate
            {
                mDateClicked = 0;
                var dialog = new DatePickerDialog(this, this, mDateFrom.Year, mDateFrom.Month - 1, mDateFrom.Day);
                dialog.SetCancelable(false);
                dialog.Show();
            };

            FindViewById(Resource.Id.new_incidents_calendar_to).Click += delegate
            {
                mDateClicked = 1;
                var dialog = new DatePickerDialog(this, this, mDateTo.Year, mDateTo.Month - 1, mDateTo.Day);
                dialog.SetCancelable(false);
                dialog.Show();
            };

            FindViewById(Resource.Id.new_incidents_done).Click += delegate
            {
                // Checks run in order. First the placeholder text, which means a date was never
                // fully chosen, since only OnTimeSet replaces it. Then the range, which must be
                // strictly increasing, so equal start and end values are rejected. Last, a
                // non-empty comment.
                if (FindViewById<TextView>(Resource.Id.new_incidents_date_from).Text.Equals("dd/mm/aaaa HH:mm")
                    || FindViewById<TextView>(Resource.Id.new_incidents_date_to).Text.Equals("dd/mm/aaaa HH:mm"))
                {
                    AlertHelper.showGeneralAlertDialog(this, Resource.String.incidencias_justify_error_select_date, Resource.String.alert_ok, Resource.Drawable.img_control_advertencia);
                }
                else if (mDateTo <= mDateFrom)
                {
                    AlertHelper.showGeneralAlertDialog(this, Resource.String.incidencias_justify_error_get_correct_date, Resource.String.alert_ok, Resource.Drawable.img_control_advertencia);
                }
                else if (string.IsNullOrEmpty(FindViewById<TextView>(Resource.Id.new_incidents_comments_text).Text))
                {
                    AlertHelper.showGeneralAlertDialog(this, Resource.String.alert_text_error, Resource.String.alert_ok, Resource.Drawable.img_control_advertencia);
                }
                else
                {
                    anadirAusencia();
                }
            };

            // Done button of the single-incident panel; it only needs a non-empty justification
            // comment.
            FindViewById(Resource.Id.incidencia_done).Click += delegate
            {
                if (string.IsNullOrEmpty(FindViewById<TextView>(Resource.Id.incidencias_container_comment_justify).Text))
                {
                    AlertHelper.showGeneralAlertDialog(this, Resource.String.alert_text_error, Resource.String.alert_ok, Resource.Drawable.img_control_advertencia);
                }
                else
                {
                    justificarIncidencia();
                }
            };

            // Done button of the multi-selection panel; the one comment typed there is sent for
            // every selected incident.
            FindViewById(Resource.Id.incidencias_container_done).Click += delegate
            {
                if (string.IsNullOrEmpty(FindViewById<TextView>(Resource.Id.incidencias_container_text_justify).Text))
                {
                    AlertHelper.showGeneralAlertDialog(this, Resource.String.alert_text_error, Resource.String.alert_ok, Resource.Drawable.img_control_advertencia);
                }
                else
                {
                    justificarIncidencias();
                }
            };

            // The comment box and the inner list get OnTouch so they can scroll inside the
            // scrolling parent layout.
            FindViewById(Resource.Id.incidencias_container_comment_justify).SetOnTouchListener(this);
            FindViewById(Resource.Id.incidencias_container_list).SetOnTouchListener(this);
        }

        /// <summary>
        /// Justifies the single selected incident. configureContainerIssue only opens this panel
        /// when exactly one position is selected. It sends the incident's detail id, the user's
        /// PersonaId and the typed comment. On success it hides the panel, passes the incident to
        /// the view model's LeerIncidenciaJustificada, shows the events button again and reloads.
        /// On failure the panel stays open with its text for another try.
        /// </summary>
        public async void justificarIncidencia()
        {
            if(InternetHelper.checkInternet(this))
            {
                mLoading.Visibility = ViewStates.Visible;
                mIsLoading = true;
                // Resolves the position against the adapter's current list, so it relies on the
                // list not having been reloaded since the row was ticked.
                var incidencia = ((IncidenciasListAdapter)mIncidenciasList.Adapter).mIncidencias.ElementAt(mIssuesSelected.ElementAt(0));

                bool resultRequest = await StaticMainViewModel.mainViewModel.JustificarIncidencia(incidencia.IncidenciaAlumnoDetalleId, StaticMainViewModel.mainViewModel.Usuario.PersonaId,
                    FindViewById<TextView>(Resource.Id.incidencias_container_comment_justify).Text);

                // The loading state is cleared before the result is shown; on success
                // getIncidencias turns it on again for the reload.
                mIsLoading = false;
                mLoading.Visibility = ViewStates.Gone;

                if (!resultRequest)
                {
                    AlertHelper.showGeneralAlertDialog(this, Resource.String.incidencias_error_call_server, Resource.String.alert_ok, Resource.Drawable.img_control_advertencia);
                }
                else
                {
                    FindViewById(Resource.Id.incidencias_container_one).Visibility = ViewStates.Gone;
                    StaticMainViewModel.mainViewModel.LeerIncidenciaJustificada(incidencia, StaticMainViewModel.mainViewModel.HijoSelected);
                    configureButtonNewIssue(true);
                    getIncidencias();
                }
            }
            else
            {
                AlertHelper.showGeneralAlertDialog(this, Resource.String.no_internet_alert_text, Resource.String.no_internet_alert_title, Resource.String.alert_ok);
            }
        }

        /// <summary>
        /// Sends an absence for the selected child's PersonaId over mDateFrom to mDateTo, with the
        /// typed comment. Unlike the other two senders, it awaits the reload, so the spinner and
        /// mIsLoading stay on until the refreshed list is in place.
        /// </summary>
        public async void anadirAusencia()
        {
            if (InternetHelper.checkInternet(this))
            {
                mLoading.Visibility = ViewStates.Visible;
                mIsLoading = true;

                bool resultRequest =  await StaticMainViewModel.mainViewModel.JustificarIncidenciasEntreFechas(StaticMainViewModel.mainViewModel.HijoSelected.PersonaId, mDateFrom, mDateTo, FindViewById<EditText>(Resource.Id.new_incidents_comments_text).Text);

                if (!resultRequest)
                {
                    AlertHelper.showGeneralAlertDialog(this, Resource.String.incidencias_error_call_server, Resource.String.alert_ok, Resource.Drawable.img_control_advertencia);
                }
                else
                {
                    FindViewById(Resource.Id.incidencias_container_new).Visibility = ViewStates.Gone;
                    FindViewById(Resource.Id.incidencias_container_new_body).Visibility = ViewStates.Gone;
                    configureButtonNewIssue(true);
                    await getIncidencias();
                }

                mIsLoading = false;
                mLoading.Visibility = ViewStates.Gone;
            }
            else
            {
                AlertHelper.showGeneralAlertDialog(this, Resource.String.no_internet_alert_text, Resource.String.no_internet_alert_title, Resource.String.alert_ok);
            }
        }

        /// <summary>
        /// Justifies every selected incident with the same comment. All positions are resolved to
        /// entities before the first await, so the set sent is fixed up front. Requests go one at a
        /// time, and each success is passed to the view model. Failures are only counted, and the
        /// panel closes and the list reloads only when there are none.
        /// </summary>
        public async void justificarIncidencias()
        {
            if (InternetHelper.checkInternet(this))
            {
                mLoading.Visibility = ViewStates.Visible;
                mIsLoading = true;

                var incidenciasSelected = new List<IncidenciasAlumno>();

                foreach(var position in mIssuesSelected)
                {
                    incidenciasSelected.Add(((IncidenciasListAdapter)mIncidenciasList.Adapter).mIncidencias.ElementAt(position));
                }

                var errors = 0;
                foreach (var incidencia in incidenciasSelected)
                {
                    bool resultRequest = await StaticMainViewModel.mainViewModel.JustificarIncidencia(incidencia.IncidenciaAlumnoDetalleId, StaticMainViewModel.mainViewModel.Usuario.PersonaId,
                            FindViewById<TextView>(Resource.Id.incidencias_container_text_justify).Text);

                    if (!resultRequest)
                    {
                        errors++;
                    }
                    else
                    {
                        StaticMainViewModel.mainViewModel.LeerIncidenciaJustificada(incidencia, StaticMainViewModel.mainViewModel.HijoSelected);
                    }
                }

                mLoading.Visibility = ViewStates.Gone;
                mIsLoading = false;
                if (errors != 0 )
                {
                    // The failure count replaces each "%" in the message; for example, 2 failed
                    // requests out of 5 put "2" there.
                    AlertHelper.showGeneralAlertDialogText(this, this.GetString(Resource.String.incidencias_error_selecteds_call_server).Replace("%", errors.ToString()), Resource.String.alert_ok, Resource.Drawable.img_control_advertencia);
                }
                else
                {
                    FindViewById(Resource.Id.incidencias_container_selected).Visibility = ViewStates.Gone;
                    configureButtonNewIssue(true);

                    getIncidencias();
                }
            }
            else
            {
                AlertHelper.showGeneralAlertDialog(this, Resource.String.no_internet_alert_text, Resource.String.no_internet_alert_title, Resource.String.alert_ok);
            }
        }

        public void setStatusBarColor()
        {
        }

        /// <summary>
        /// DatePicker months start at 0, hence month + 1. The previous hour, minute and second are
        /// kept for now, and a 24-hour time picker is chained so that OnTimeSet completes the same
        /// field chosen by mDateClicked.
        /// </summary>
        public void OnDateSet(DatePicker view, int year, int month, int day)
        {
            if (mDateClicked == 0)
            {
                mDateFrom = new DateTime(year, month + 1, day, mDateFrom.Hour, mDateFrom.Minute, mDateFrom.Second);

                var dialog = new TimePickerDialog(this, this, mDateFrom.Hour, mDateFrom.Minute, true);
                dialog.SetCancelable(false);
                dialog.Show();
            }
            else
            {
                mDateTo = new DateTime(year, month + 1, day, mDateTo.Hour, mDateTo.Minute, mDateTo.Second);
                var dialog = new TimePickerDialog(this, this, mDateTo.Hour, mDateTo.Minute, true);
                dialog.SetCancelable(false);
                dialog.Show();
            }
        }

        /// <summary>
        /// While a finger is down, the parent is asked not to intercept touch events, so the inner
        /// comment box or list receives the scroll gesture. The request is released on Up. Mask
        /// strips the pointer-index bits from the action. Returning false lets the view still
        /// handle the event itself.
        /// </summary>
        public bool OnTouch(View v, MotionEvent e)
        {
            v.Parent.RequestDisallowInterceptTouchEvent(true);

            var action = e.Action & MotionEventActions.Mask;

            if(action == MotionEventActions.Up)
            {
                v.Parent.RequestDisallowInterceptTouchEvent(false);

            }

            return false;
        }

        /// <summary>
        /// Completes the date started in OnDateSet: it sets hour and minute, zeroes the seconds and
        /// writes the field's text. That text is what the done button compares with the
        /// placeholder. GregorianCalendar also counts months from 0, so DateTime month 3 becomes 2,
        /// and 5 March at 14:07 shows as 05/03/yyyy 14:07 with the year filled in.
        /// </summary>
        public void OnTimeSet(TimePicker view, int hours, int minutes)
        {
            if (mDateClicked == 0)
            {
                mDateFrom = new DateTime(mDateFrom.Year, mDateFrom.Month, mDateFrom.Day, hours, minutes, 0);
                FindViewById<TextView>(Resource.Id.new_incidents_date_from).Text = new SimpleDateFormat("dd/MM/yyyy HH:mm").Format(new GregorianCalendar(mDateFrom.Year, mDateFrom.Month - 1, mDateFrom.Day, mDateFrom.Hour, mDateFrom.Minute, mDateFrom.Second).Time);
            }
            else
            {
                mDateTo = new DateTime(mDateTo.Year, mDateTo.Month, mDateTo.Day, hours, minutes, 0);
                FindViewById<TextView>(Resource.Id.new_incidents_date_to).Text = new SimpleDateFormat("dd/MM/yyyy HH:mm").Format(new GregorianCalendar(mDateTo.Year, mDateTo.Month - 1, mDateTo.Day, mDateTo.Hour, mDateTo.Minute, mDateTo.Second).Time);
            }
        }

        public void OnListItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
        }

        /// <summary>
        /// Called from each row's own click handler in the adapter. A row can only be toggled if it
        /// is not justified and is justifiable, and only when the child has the custody flag, the
        /// user is not a student, and justification is permitted. This is the same rule the adapter
        /// uses to show the check box. NotifyDataSetChanged redraws the rows so the box matches the
        /// selection.
        /// </summary>
        public void listItemClick(int position)
        {
            var incidenciaSelected = ((IncidenciasListAdapter)mIncidenciasList.Adapter).mIncidencias.ElementAt(position);

            if(incidenciaSelected.Justificada == null || !incidenciaSelected.Justificada.Value)
            {
                if (incidenciaSelected.Justificable && StaticMainViewModel.mainViewModel.HijoSelected.TieneGuardiaYCustodia &&
                        !StaticMainViewModel.mainViewModel.Usuario.EsAlumno && StaticMainViewModel.mainViewModel.HijoSelected.PermisoJustificarIncidencias)
                {
                    if (!mIssuesSelected.Contains(position))
                    {
                        mIssuesSelected.Add(position);
                    }
                    else
                    {
                        mIssuesSelected.Remove(position);
                    }

                    ((IncidenciasListAdapter)mIncidenciasList.Adapter).NotifyDataSetChanged();
                }
            }
        }

        /// <summary>
        /// Sets up the custom action bar: the title, the child's name (only when a child is
        /// selected and the user is not a student), the events button, and a back button that goes
        /// through OnBackPressed. The today and calendar buttons are hidden.
        /// </summary>
        public void configureActionbar()
        {
            ActionBar.DisplayOptions = ActionBarDisplayOptions.ShowCustom;
            ActionBar.SetCustomView(Resource.Layout.CustomActionBar);
            ((RelativeLayout)ActionBar.CustomView).FindViewById<TextView>(Resource.Id.actionbar_title).Text = this.GetString(Resource.String.menu_configuration_incidencias);
            ((RelativeLayout)ActionBar.CustomView).FindViewById<TextView>(Resource.Id.actionbar_title).Typeface = Typeface.DefaultBold;

            if (StaticMainViewModel.mainViewModel.HijoSelected != null && !StaticMainViewModel.mainViewModel.Usuario.EsAlumno)
            {
                ((RelativeLayout)ActionBar.CustomView).FindViewById<TextView>(Resource.Id.actionbar_user).Text = StaticMainViewModel.mainViewModel.HijoSelected.Nombre;
                ((RelativeLayout)ActionBar.CustomView).FindViewById<TextView>(Resource.Id.actionbar_user).Visibility = ViewStates.Visible;
            }

            ((RelativeLayout)ActionBar.CustomView).FindViewById(Resource.Id.actionbar_buttonEvents).Click += delegate
            {
                // Ignored while loading. With 0 selected it opens the new-absence form, with
                // exactly 1 the single-incident panel, and with more the multi-selection panel.
                if (!mIsLoading)
                {
                    if(mIssuesSelected != null && mIssuesSelected.Count == 0)
                        configureContainerNewIssue();
                    else if(mIssuesSelected != null && mIssuesSelected.Count == 1)
                        configureContainerIssue();
                    else configureContainerIssues();
                }
            };

            // Shows the events button only under the permission rule checked in
            // configureButtonNewIssue.
            configureButtonNewIssue(true);

            ((RelativeLayout)ActionBar.CustomView).FindViewById(Resource.Id.actionbar_todayButton).Visibility = ViewStates.Gone;
            ((RelativeLayout)ActionBar.CustomView).FindViewById(Resource.Id.actionbar_buttonCalendar).Visibility = ViewStates.Gone;

            ((RelativeLayout)ActionBar.CustomView).FindViewById(Resource.Id.actionbar_back).Visibility = ViewStates.Visible;

            ((RelativeLayout)ActionBar.CustomView).FindViewById(Resource.Id.actionbar_back).Click += delegate 
            {
                OnBackPressed();
            };
        }

        /// <summary>
        /// With true, it shows the events button only if the child has custody, the user is not a
        /// student and justification is permitted; otherwise visibility is left as it was. With
        /// false, it always hides the button, which every panel does while open so a second panel
        /// cannot be opened over it.
        /// </summary>
        public void configureButtonNewIssue(bool toVisible)
        {
            if (toVisible)
            {
                if (StaticMainViewModel.mainViewModel.HijoSelected.TieneGuardiaYCustodia &&
                    !StaticMainViewModel.mainViewModel.Usuario.EsAlumno && StaticMainViewModel.mainViewModel.HijoSelected.PermisoJustificarIncidencias)
                {
                    ((RelativeLayout)ActionBar.CustomView).FindViewById(Resource.Id.actionbar_buttonEvents).Visibility = ViewStates.Visible;

                }
            }
            else
            {
                ((RelativeLayout)ActionBar.CustomView).FindViewById(Resource.Id.actionbar_buttonEvents).Visibility = ViewStates.Gone;

            }
        }

        /// <summary>
        /// Opens the absence form and resets both date fields to the placeholder that the done
        /// button checks. mDateFrom and mDateTo keep their last values, so the pickers open on the
        /// previous choice.
        /// </summary>
        public void configureContainerNewIssue()
        {
            configureButtonNewIssue(false);

            FindViewById(Resource.Id.incidencias_container_new).Visibility = ViewStates.Visible;
            FindViewById(Resource.Id.incidencias_container_new_body).Visibility = ViewStates.Visible;
            FindViewById<TextView>(Resource.Id.new_incidents_date_from).Text = "dd/mm/aaaa HH:mm";
            FindViewById<TextView>(Resource.Id.new_incidents_date_to).Text = "dd/mm/aaaa HH:mm";
            FindViewById<TextView>(Resource.Id.new_incidents_comments_text).Text = "";
        }

        /// <summary>
        /// Clears any earlier comment and fills the single panel from the one selected incident.
        /// </summary>
        public void configureContainerIssue()
        {
            FindViewById<TextView>(Resource.Id.incidencias_container_comment_justify).Text = "";
            var incidencia = ((IncidenciasListAdapter)mIncidenciasList.Adapter).mIncidencias.ElementAt(mIssuesSelected.ElementAt(0));

            configureButtonNewIssue(false);

            FindViewById(Resource.Id.incidencias_container_one).Visibility = ViewStates.Visible;

            // The teacher-comment header and text are shown only when the incident has a comment.
            if (string.IsNullOrEmpty(incidencia.ComentarioProfesor))
            {
                FindViewById<TextView>(Resource.Id.incidencias_container_text_comment_professor).Visibility = ViewStates.Gone;
                FindViewById<TextView>(Resource.Id.incidencias_container_header_comment_professor).Visibility = ViewStates.Gone;
            }
            else
            {
                FindViewById<TextView>(Resource.Id.incidencias_container_text_comment_professor).Text = incidencia.ComentarioProfesor;
                FindViewById<TextView>(Resource.Id.incidencias_container_text_comment_professor).Visibility = ViewStates.Visible;
                FindViewById<TextView>(Resource.Id.incidencias_container_header_comment_professor).Visibility = ViewStates.Visible;
            }

            FindViewById<TextView>(Resource.Id.incidencias_container_text).Text = incidencia.IncidenciaNombre + ": " + incidencia.MateriaNombre;
            // Html.FromHtml renders the label in bold ahead of the teacher's name.
            FindViewById<TextView>(Resource.Id.incidencias_container_text_professor).TextFormatted = Html.FromHtml("<b>" + this.GetString(Resource.String.incidences_label_teacher) + ": </b>" + incidencia.ProfesorNombreApellidos);
            FindViewById<TextView>(Resource.Id.incidencias_container_text_date).Text = DateHelper.FormatDateTimeWithoutHour(incidencia.Fecha) + " - " + incidencia.HoraInicioFormat;
        }

        /// <summary>
        /// Lists the selected incidents in click order inside the multi-selection panel and puts
        /// the selected count in place of "%" in the header text.
        /// </summary>
        public void configureContainerIssues()
        {
            List<IncidenciasAlumno> incidencias = new List<IncidenciasAlumno>();

            foreach(int position in mIssuesSelected)
            {
                incidencias.Add(((IncidenciasListAdapter)mIncidenciasList.Adapter).mIncidencias.ElementAt(position));
            }

            configureButtonNewIssue(false);

            FindViewById<TextView>(Resource.Id.incidencias_container_text_justify).Text = "";
            FindViewById(Resource.Id.incidencias_container_selected).Visibility = ViewStates.Visible;
            FindViewById<ListView>(Resource.Id.incidencias_container_list).Adapter = new IncidenciasListAddedAdapter(this, incidencias);
            FindViewById<TextView>(Resource.Id.incidencias_container_text_elements_selected).Text = this.GetString(Resource.String.incidencias_justify_selecteds_pre).Replace("%", mIssuesSelected.Count.ToString());
        }

        /// <summary>
        /// Reloads the child's incidents. The selection is cleared first, because its positions
        /// refer to the list being replaced. The second argument is true when there is no
        /// connection. The returned collection only decides between the list and the empty message;
        /// the rows themselves are taken from HijoSelected.Incidencias. The first load creates the
        /// adapter, and later loads swap its list through setIncidencias.
        /// </summary>
        public async Task getIncidencias()
        {
            mIssuesSelected.Clear();
            mIsLoading = true;
            mLoading.Visibility = ViewStates.Visible;

            ObservableCollection<IncidenciasAlumno> incidenciasAlumno = await StaticMainViewModel.mainViewModel.IncidenciasAlumno(StaticMainViewModel.mainViewModel.HijoSelected.PersonaId,
                        !InternetHelper.checkInternet(this));

            if (incidenciasAlumno != null && incidenciasAlumno.Count > 0)
            {
                if (mIncidenciasList.Adapter == null)
                {
                    mIncidenciasList.Adapter = new IncidenciasListAdapter(this, StaticMainViewModel.mainViewModel.HijoSelected.Incidencias.ToList());
                }
                else
                {
                    ((IncidenciasListAdapter)mIncidenciasList.Adapter).setIncidencias(StaticMainViewModel.mainViewModel.HijoSelected.Incidencias.ToList());
                }

                FindViewById(Resource.Id.empty_message_layout).Visibility = ViewStates.Gone;

                putRoseton();
            }
            else
            {
                // Empty or null result: the list and spinner are hidden and the no-data message
                // shown. A later non-empty load brings the list back through putRoseton.
                mIncidenciasList.Visibility = ViewStates.Gone;
                mLoading.Visibility = ViewStates.Gone;
                FindViewById(Resource.Id.empty_message_layout).Visibility = ViewStates.Visible;
                FindViewById<TextView>(Resource.Id.empty_message_text).Text = this.GetString(Resource.String.incidencias_no_data);
            }

            mIsLoading = false;
        }

        /// <summary>
        /// Undoes the loading and empty states: it shows the footer and the list and hides the
        /// spinner.
        /// </summary>
        public void putRoseton()
        {
            FindViewById(Resource.Id.incidencias_list_footer).Visibility = ViewStates.Visible;
            mLoading.Visibility = ViewStates.Gone;
            mIncidenciasList.Visibility = ViewStates.Visible;
        }

        /// <summary>
        /// Returns false only when the last row is visible and its bottom fits within the list's
        /// height. GetChildAt counts from the first visible row, so with rows 3 to 7 visible the
        /// last row is child 4.
        /// </summary>
        public bool hasListViewScroll()
        {
            int lastItemVisible = mIncidenciasList.LastVisiblePosition;

            if (lastItemVisible == mIncidenciasList.Count - 1 && mIncidenciasList.GetChildAt(lastItemVisible - mIncidenciasList.FirstVisiblePosition).Bottom <= mIncidenciasList.Height)
                return false;

            return true;
        }

        /// <summary>
        /// Ignored while loading. The back key closes the first open panel, checked in the order
        /// single, new, multi. It then reloads, which also clears the selection, and restores the
        /// events button. Only when no panel is open does the activity close.
        /// </summary>
        public override void OnBackPressed()
        {
            if (!mIsLoading)
            {
                if (FindViewById(Resource.Id.incidencias_container_one).Visibility == ViewStates.Visible)
                {
                    getIncidencias();
                    FindViewById(Resource.Id.incidencias_container_one).Visibility = ViewStates.Gone;
                    configureButtonNewIssue(true);
                }
                else if (FindViewById(Resource.Id.incidencias_container_new).Visibility == ViewStates.Visible)
                {
                    getIncidencias();
                    FindViewById(Resource.Id.incidencias_container_new).Visibility = ViewStates.Gone;
                    FindViewById(Resource.Id.incidencias_container_new_body).Visibility = ViewStates.Gone;
                    configureButtonNewIssue(true);
                }
                else if (FindViewById(Resource.Id.incidencias_container_selected).Visibility == ViewStates.Visible)
                {
                    getIncidencias();

                    FindViewById(Resource.Id.incidencias_container_selected).Visibility = ViewStates.Gone;
                    configureButtonNewIssue(true);
                }
                else base.OnBackPressed();
            }
        }

        /// <summary>
        /// Reloads on return only after the first resume, when not loading and with no panel open.
        /// A reload clears mIssuesSelected, which an open panel still reads.
        /// </summary>
        protected override void OnResume()
        {
            if (!mIsLoading && mIsDoOnResume && FindViewById(Resource.Id.incidencias_container_one).Visibility != ViewStates.Visible && FindViewById(Resource.Id.incidencias_container_new).Visibility != ViewStates.Visible
                && FindViewById(Resource.Id.incidencias_container_selected).Visibility != ViewStates.Visible)
            {
                getIncidencias();
            }

            mIsDoOnResume = true;
            base.OnResume();
        }
    }

    /// <summary>
    /// Row adapter for the incident list. GetView casts its context to IncidenciasActivity to read
    /// the selection and forward clicks, so it must be built with that activity. Item ids are the
    /// positions, and GetItem returns null, so callers read rows from mIncidencias.
    /// </summary>
    class IncidenciasListAdapter : BaseAdapter
    {
        Context mContext;
        public List<IncidenciasAlumno> mIncidencias;

        public IncidenciasListAdapter(Context context, List<IncidenciasAlumno> incidenciasList)
        {
            mContext = context;
            mIncidencias = incidenciasList;
        }

        /// <summary>
        /// Replaces the list reference and redraws; the activity's mIssuesSelected has already been
        /// cleared by getIncidencias.
        /// </summary>
        public void setIncidencias(List<IncidenciasAlumno> incidenciasList)
        {
            mIncidencias = incidenciasList;

            NotifyDataSetChanged();
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        public override Java.Lang.Object GetItem(int position)
        {
            return null;
        }
        
        public override int Count
        {
            get { return mIncidencias.Count(); }
        }
        
        /// <summary>
        /// Inflates a new row on every call instead of reusing convertView, so each row starts from
        /// the layout's defaults and gets exactly one click handler.
        /// </summary>
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            convertView = ((LayoutInflater)mContext.GetSystemService(Context.LayoutInflaterService)).Inflate(Resource.Layout.IncidenciasItem, null);

            var incidenciaListItem = mIncidencias.ElementAt(position);

            // The comment and check box start hidden and are shown below only when their
            // conditions hold.
            convertView.FindViewById<TextView>(Resource.Id.incidencia_item_comment).Visibility = ViewStates.Gone;

            convertView.FindViewById(Resource.Id.incidencia_item_check_container).Visibility = ViewStates.Gone;
            convertView.FindViewById<TextView>(Resource.Id.incidencia_item_text).Text = incidenciaListItem.IncidenciaNombre + ": " + incidenciaListItem.MateriaNombre;
            convertView.FindViewById<TextView>(Resource.Id.incidencia_item_professor).TextFormatted = Html.FromHtml("<b>" + mContext.GetString(Resource.String.incidences_label_teacher) + ": </b>" + incidenciaListItem.ProfesorNombreApellidos);
            convertView.FindViewById<TextView>(Resource.Id.incidencia_item_date).Text = DateHelper.FormatDateTimeWithoutHour(incidenciaListItem.Fecha) + " - " + incidenciaListItem.HoraInicioFormat;

            if (!string.IsNullOrEmpty(incidenciaListItem.ComentarioProfesor))
            {
                convertView.FindViewById<TextView>(Resource.Id.incidencia_item_comment).Visibility = ViewStates.Visible;
                convertView.FindViewById<TextView>(Resource.Id.incidencia_item_comment).TextFormatted = Html.FromHtml("<b>" + mContext.GetString(Resource.String.incidences_label_comments) + ": </b>" + incidenciaListItem.ComentarioProfesor);
            }

            // Three states. Justified shows the justified label in gray_850. Unjustified but
            // justifiable shows the justify label and, under the permission rule, a check box
            // ticked if the position is selected. Any other unjustified row shows the
            // not-justifiable label.
            if (incidenciaListItem.Justificada != null && incidenciaListItem.Justificada.Value)
            {
                convertView.FindViewById<TextView>(Resource.Id.incidencia_item_justify).Text = mContext.GetString(Resource.String.incidence_label_justified);
                convertView.FindViewById<TextView>(Resource.Id.incidencia_item_justify).SetTextColor(mContext.Resources.GetColor(Resource.Color.gray_850));
            }
            else if (incidenciaListItem.Justificada == null || !incidenciaListItem.Justificada.Value)
            {
                if (incidenciaListItem.Justificable)
                {
                    convertView.FindViewById<TextView>(Resource.Id.incidencia_item_justify).Text = mContext.GetString(Resource.String.incidence_label_justify);
                    convertView.FindViewById<TextView>(Resource.Id.incidencia_item_justify).SetTextColor(mContext.Resources.GetColor(Resource.Color.gray_680));

                    if (StaticMainViewModel.mainViewModel.HijoSelected.TieneGuardiaYCustodia &&
                        !StaticMainViewModel.mainViewModel.Usuario.EsAlumno && StaticMainViewModel.mainViewModel.HijoSelected.PermisoJustificarIncidencias)
                    {
                        convertView.FindViewById(Resource.Id.incidencia_item_check_container).Visibility = ViewStates.Visible;
                        if (((IncidenciasActivity)mContext).mIssuesSelected.Contains(position))
                        {
                            // The check-container id is looked up as a CheckBox here, so that view
                            // is itself the box being ticked.
                            convertView.FindViewById<CheckBox>(Resource.Id.incidencia_item_check_container).Checked = true;
                        }
                    }
                }
                else if (incidenciaListItem.Justificada == null || !incidenciaListItem.Justificada.Value)
                {
                    convertView.FindViewById<TextView>(Resource.Id.incidencia_item_justify).Text = mContext.GetString(Resource.String.incidence_label_not_justify);
                    convertView.FindViewById<TextView>(Resource.Id.incidencia_item_justify).SetTextColor(mContext.Resources.GetColor(Resource.Color.gray_380));
                }
            }

            // The whole row toggles selection through the activity. The closure captures this
            // call's position, which matches the row because the view is new on each call.
            convertView.Click += delegate {
                ((IncidenciasActivity)mContext).listItemClick(position);
            };

            return convertView;
        }
    }
}
