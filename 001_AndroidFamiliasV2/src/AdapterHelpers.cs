/*
 * Static lookup tables for the screens. RecibosHelper holds the numeric receipt status values, and
 * MyGridChildMenuHelper maps a grid menu position from 0 to 13 to its icon drawable and its label
 * string. Both menu methods use the same position numbering, so an entry added to one must be
 * added to the other at the same position.
 */
namespace AndroidFamiliasV2
{
    public static class RecibosHelper
    {
        /// <summary>
        /// These are mutable static fields, not const, so they cannot be used as switch case
        /// labels.
        /// </summary>
        public static int RECIBO_PAGADO = 1;
        public static int RECIBO_PENDIENTE = 2;
        public static int RECIBO_DEVUELTO = 3;
        public static int RECIBO_REMISION = 4;
        public static int RECIBO_ANULADO = 5;
        public static int RECIBO_MOROSO = 6;
        public static int RECIBO_PARCIAL = 7;
    }

    public static class MyGridChildMenuHelper
    {
        /// <summary>
        /// The icon file numbers do not follow position order: position 0 gives ic_menu4 and
        /// position 4 gives ic_menu1. Match icons by position, not by name.
        /// </summary>
        public static int getMenuIcon(int position) {
            switch (position) {
                case 0: return Resource.Drawable.ic_menu4;
                case 1: return Resource.Drawable.ic_menu5;
                case 2: return Resource.Drawable.ic_menu3;
                case 3: return Resource.Drawable.ic_menu2;
                case 4: return Resource.Drawable.ic_menu1;
                case 5: return Resource.Drawable.ic_menu6;
                case 6: return Resource.Drawable.ic_menu7;
                case 7: return Resource.Drawable.ic_menu8;
                case 8: return Resource.Drawable.ic_menu9;
                case 9: return Resource.Drawable.ic_menu10;
                case 10: return Resource.Drawable.ic_menu11;
                case 11: return Resource.Drawable.ic_menu12;
                case 12: return Resource.Drawable.ic_menu13;
                case 13: return Resource.Drawable.ic_menu14;
            }
            // A position outside 0 to 13 yields -1, which is not a resource id, so callers must
            // check for it.
            return -1;
        }

        public static int getTextMenu(int position) {
            switch (position) {
                case 0: return Resource.String.idioma_text_menu_items_menu_colegios;
                case 1: return Resource.String.idioma_text_menu_items_menu_calificaciones;
                case 2: return Resource.String.idioma_text_menu_items_menu_agenda_escolar;
                case 3: return Resource.String.idioma_text_menu_items_menu_comunicados;
                case 4: return Resource.String.idioma_text_menu_items_menu_reserva_platos;
                case 5: return Resource.String.idioma_text_menu_items_menu_to_do_home;
                case 6: return Resource.String.idioma_text_menu_items_menu_menu;
                case 7: return Resource.String.idioma_text_menu_items_menu_activitis;
                case 8: return Resource.String.idioma_text_menu_items_menu_empresa;
                case 9: return Resource.String.idioma_text_menu_items_menu_contacto;
                case 10: return Resource.String.idioma_text_menu_items_menu_cobros;
                case 11: return Resource.String.idioma_text_menu_items_menu_recibos;
                case 12: return Resource.String.idioma_text_menu_items_menu_pago_online;
                // The label at position 13 depends on whether the user's IdiomaId is listed in
                // Constants.idLangsLATAM.
                case 13:
                try {
                    if (Constants.idLangsLATAM.Contains(StaticMainViewModel.mainViewModel.Usuario.IdiomaId)) {
                        return Resource.String.idioma_text_menu_items_menu_reglamento_latam;
                    }
                    else return Resource.String.idioma_text_menu_items_menu_reglamento_no_latam;
                } catch (System.Exception) {
                    return Resource.String.idioma_text_menu_items_menu_reglamento_no_latam;
                }
            }
            return -1;
        }
    }
}
