using System;
using System.Globalization;
using SQLite.Net.Attributes;
using Newtonsoft.Json;

namespace EvteNix.Entities
{
   /// <summary>
   /// Per-person sync timestamps, keyed by PersonaId. Some dates are plain DateTime columns. Others
   /// are stored through a string companion that carries [JsonIgnore], so JSON carries the DateTime
   /// and the table carries the string.
   /// </summary>
   public class FechasSincro
   {
      /// <summary>
      /// Stored and serialized directly as a DateTime.
      /// </summary>
      public DateTime FechaSincroMensajesPadre { get; set; }

      private String _fechaSincroReunionesPadreString;

      /// <summary>
      /// This string is the stored column, because the DateTime below has [Ignore]. It is left out
      /// of JSON.
      /// </summary>
      [JsonIgnore]
      public String FechaSincroReunionesPadreString
      {
         get { return _fechaSincroReunionesPadreString; }
         set {
            _fechaSincroReunionesPadreString = value;
         }
      }
      private DateTime _fechaSincroReunionesPadre;
      [Ignore]
      public DateTime FechaSincroReunionesPadre
      {
         // A non-empty string wins over the backing field, so a row loaded from the table is
         // parsed through Leer on every read.
         get { if (!String.IsNullOrEmpty(FechaSincroReunionesPadreString)){ return Leer(FechaSincroReunionesPadreString); } return _fechaSincroReunionesPadre; }
         set
         {
            _fechaSincroReunionesPadre = value;
            // Writing the round-trip "o" format keeps full precision and the Kind marker, so Leer
            // gets back the same ticks and Kind.
            FechaSincroReunionesPadreString = _fechaSincroReunionesPadre.ToString("o", CultureInfo.InvariantCulture);
         }
      }

      public DateTime FechaSincroCumpleannosPadre { get; set; }

      private String _fechaSincroAvisosHijoString;

      [JsonIgnore]
      public String FechaSincroAvisosHijoString
      {
         get { return _fechaSincroAvisosHijoString; }
         set
         {
            _fechaSincroAvisosHijoString = value;
         }
      }
      private DateTime _fechaSincroAvisosHijo;
      [Ignore]
      public DateTime FechaSincroAvisosHijo
      {
         // The same string-backed pattern as FechaSincroReunionesPadre.
         get { if (!String.IsNullOrEmpty(FechaSincroAvisosHijoString)) { return Leer(FechaSincroAvisosHijoString); } return _fechaSincroAvisosHijo; }
         set
         {
            _fechaSincroAvisosHijo = value;
            FechaSincroAvisosHijoString = _fechaSincroAvisosHijo.ToString("o", CultureInfo.InvariantCulture);
         }
      }
      public DateTime FechaSincroCalificacionesHijo { get; set; }

      public DateTime FechaSincroRecibos { get; set; }

      public DateTime FechaSincroCumpleannosHijo { get; set; }

      private String _fechaSincroTareasHijoString;

      [JsonIgnore]
      public String FechaSincroTareasHijoString
      {
         get { return _fechaSincroTareasHijoString; }
         set
         {
            _fechaSincroTareasHijoString = value;
         }
      }
      private DateTime _fechaSincroTareasHijo;
      [Ignore]
      public DateTime FechaSincroTareasHijo
      {
         // The same string-backed pattern as FechaSincroReunionesPadre.
         get { if (!String.IsNullOrEmpty(FechaSincroTareasHijoString)) { return Leer(FechaSincroTareasHijoString); } return _fechaSincroTareasHijo; }
         set
         {
            _fechaSincroTareasHijo = value;
            FechaSincroTareasHijoString = _fechaSincroTareasHijo.ToString("o", CultureInfo.InvariantCulture);
         }
      }
      private String _fechaSincroCircularesHijoString;

      [JsonIgnore]
      public String FechaSincroCircularesHijoString
      {
         get { return _fechaSincroCircularesHijoString; }
         set
         {
            _fechaSincroCircularesHijoString = value;
         }
      }

      private String _fechaSincroBoletinesHijoString;

      [JsonIgnore]
      public String FechaSincroBoletinesHijoString
      {
         get { return _fechaSincroBoletinesHijoString; }
         set
         {
            _fechaSincroBoletinesHijoString = value;
         }
      }
      private DateTime _fechaSincroCircularesHijo;
      [Ignore]
      public DateTime FechaSincroCircularesHijo
      {
         // The same string-backed pattern. The string companion is declared above, next to the
         // boletines one.
         get { if (!String.IsNullOrEmpty(FechaSincroCircularesHijoString)) { return Leer(FechaSincroCircularesHijoString); } return _fechaSincroCircularesHijo; }
         set
         {
            _fechaSincroCircularesHijo = value;
            FechaSincroCircularesHijoString = _fechaSincroCircularesHijo.ToString("o", CultureInfo.InvariantCulture);
         }
      }
      private DateTime _fechaSincroBoletinesHijo;
      [Ignore]
      public DateTime FechaSincroBoletinesHijo
      {
         // The same string-backed pattern as FechaSincroReunionesPadre.
         get { if (!String.IsNullOrEmpty(FechaSincroBoletinesHijoString)) { return Leer(FechaSincroBoletinesHijoString); } return _fechaSincroBoletinesHijo; }
         set
         {
            _fechaSincroBoletinesHijo = value;
            FechaSincroBoletinesHijoString = _fechaSincroBoletinesHijo.ToString("o", CultureInfo.InvariantCulture);
         }
      }

      private String _fechaSincroEntrevistasHijoString;

      [JsonIgnore]
      public String FechaSincroEntrevistasHijoString
      {
         get { return _fechaSincroEntrevistasHijoString; }
         set
         {
            _fechaSincroEntrevistasHijoString = value;
         }
      }
      private DateTime _fechaSincroEntrevistasHijo;
      [Ignore]
      public DateTime FechaSincroEntrevistasHijo
      {
         // The same string-backed pattern as FechaSincroReunionesPadre.
         get { if (!String.IsNullOrEmpty(FechaSincroEntrevistasHijoString)) { return Leer(FechaSincroEntrevistasHijoString); } return _fechaSincroEntrevistasHijo; }
         set
         {
            _fechaSincroEntrevistasHijo = value;
            FechaSincroEntrevistasHijoString = _fechaSincroEntrevistasHijo.ToString("o", CultureInfo.InvariantCulture);
         }
      }

      private String _fechaSincroIncidenciasHijoString;

      [JsonIgnore]
      public String FechaSincroIncidenciasHijoString
      {
         get { return _fechaSincroIncidenciasHijoString; }
         set
         {
            _fechaSincroIncidenciasHijoString = value;
         }
      }
      private DateTime _fechaSincroIncidenciasHijo;
      [Ignore]
      public DateTime FechaSincroIncidenciasHijo
      {
         // The same string-backed pattern as FechaSincroReunionesPadre.
         get { if (!String.IsNullOrEmpty(FechaSincroIncidenciasHijoString)) { return Leer(FechaSincroIncidenciasHijoString); } return _fechaSincroIncidenciasHijo; }
         set
         {
            _fechaSincroIncidenciasHijo = value;
            FechaSincroIncidenciasHijoString = _fechaSincroIncidenciasHijo.ToString("o", CultureInfo.InvariantCulture);
         }
      }

      private String _fechaSincroAutorizacionesHijoString;

      [JsonIgnore]
      public String FechaSincroAutorizacionesHijoString
      {
         get { return _fechaSincroAutorizacionesHijoString; }
         set
         {
            _fechaSincroAutorizacionesHijoString = value;
         }
      }
      private DateTime _fechaSincroAutorizacionesHijo;
      [Ignore]
      public DateTime FechaSincroAutorizacionesHijo
      {
         // The same string-backed pattern as FechaSincroReunionesPadre.
         get { if (!String.IsNullOrEmpty(FechaSincroAutorizacionesHijoString)) { return Leer(FechaSincroAutorizacionesHijoString); } return _fechaSincroAutorizacionesHijo; }
         set
         {
            _fechaSincroAutorizacionesHijo = value;
            FechaSincroAutorizacionesHijoString = _fechaSincroAutorizacionesHijo.ToString("o", CultureInfo.InvariantCulture);
         }
      }

      public DateTime FechaSincroActividadesHijo { get; set; }

      /// <summary>
      /// A plain string that is never parsed here.
      /// </summary>
      public String UltimaSincroTareas { get; set; }

      [PrimaryKey]
      public String PersonaId { get; set; }

      /// <summary>Una fecha guardada: en formato ida y vuelta, o en el de la cultura con que se guardó antes.</summary>
      private static DateTime Leer(String fecha)
      {
         DateTime leida;
         // Tries the exact "o" format with RoundtripKind first. Otherwise it falls back to
         // DateTime.Parse with the current culture, which throws FormatException on unreadable
         // text, and every getter above passes that exception on.
         return DateTime.TryParseExact(fecha, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out leida) ? leida : DateTime.Parse(fecha);
      }

   }
}
