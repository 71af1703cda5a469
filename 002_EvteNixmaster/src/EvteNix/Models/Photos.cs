/*
 * Copies the account's chosen photo onto its selected child and saves it under that child's
 * PersonaId.
 */
using System.Threading.Tasks;
using EvteNix.Entities;
using EvteNix.Utils;

namespace EvteNix.Models
{
    public class Photos
    {
        public async Task<bool> GuardarFotoUsuario(Usuario usuario)
        {
            if (usuario?.Foto == null || string.IsNullOrWhiteSpace(usuario.Foto.File) || usuario.HijoUsuario == null)
            {
                return false;
            }
            // The child's Foto is set before saving, so it stays changed even if the save reports
            // false.
            usuario.HijoUsuario.Foto = usuario.Foto.File;
            return await Storage.SaveData("Fotos", usuario.HijoUsuario.PersonaId, usuario.Foto.File);
        }
    }
}
