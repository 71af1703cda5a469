/*
 * Holds one integer counter, ActividadesPendientes, with no further logic.
 */
namespace EvteNix.Entities
{
    public class ActividadesPersonaContador
    {
        public int ActividadesPendientes { get; set; }
    }
}
