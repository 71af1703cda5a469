/*
 * Bundles the user, password, application URN and domain. The only constructor assigns all four
 * from its arguments, though the public setters allow later changes.
 */
namespace EvteNix.Entities
{
    public class LoginUsuario
    {
        public LoginUsuario(string usuario, string password, string urnAplicacion, string dominioAplicacion)
        {
            this.usuario = usuario;
            this.password = password;
            this.urnAplicacion = urnAplicacion;
            this.dominioAplicacion = dominioAplicacion;
        }
        public string usuario { get; set; }
        public string password { get; set; }
        public string urnAplicacion { get; set; }
        public string dominioAplicacion { get; set; }
    }
}
