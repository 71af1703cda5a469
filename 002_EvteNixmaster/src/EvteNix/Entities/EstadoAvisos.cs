/*
 * Notice delta: new and edited notices come as full objects, deleted ones only as identifier
 * strings, plus a receipt flag and date.
 */
using System;
using System.Collections.Generic;

namespace EvteNix.Entities
{
    public class EstadoAvisos
    {
        public List<Avisos> AvisosNuevos { get; set; }
        public List<Avisos> AvisosEditados { get; set; }
        public List<string> AvisosEliminados { get; set; }
        public bool EstaRecibido { get; set; }
        public DateTime FechaAvisos { get; set; }
    }
}
