/*
 * Login result: session and push tokens, email, GUID, UrlSc, and the linked students, each as a
 * Usuario.
 */
using System.Collections.Generic;

namespace EvteNix.Entities
{
    public class Login
    {
        public string Token { get; set; }
        public string UrlSc { get; set; }
        public string Email { get; set; }
        public string GUID { get; set; }
        public string TokenPush { get; set; }
        public List<Usuario> AlumnosVinculados { get; set; }
    }
}
