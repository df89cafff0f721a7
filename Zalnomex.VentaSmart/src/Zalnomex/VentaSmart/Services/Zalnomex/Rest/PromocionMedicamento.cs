/*
 * Four plain data classes with public read-write properties and no logic or constructors, so each
 * string property stays null and each bool stays false until a caller sets it.
 */
namespace Zalnomex.VentaSmart.Services.Zalnomex.Rest
{
    public class CheckRecomendacion
    {
        public bool sustitutiva { get; set; }
        public bool ventaCruzada { get; set; }
    }

    public class ConexionClienteGeneric
    {
        public string localPass { get; set; }
        public string localUser { get; set; }
        public string localServer { get; set; }
        public string localBase { get; set; }
    }

    public class ConexionClienteUnycopWin
    {
        public string pathFicheros { get; set; }
        public string password { get; set; }
    }

    public class PromocionMedicamento
    {
        public string cod_nacional { get; set; }
        public string cod_barras { get; set; }
        public string medicamento { get; set; }
        public string apartado { get; set; }
        /// <summary>
        /// The discount is held as a string, not a number, so any parsing or validation is left to
        /// the code that reads it.
        /// </summary>
        public string descuento { get; set; }
    }
}
