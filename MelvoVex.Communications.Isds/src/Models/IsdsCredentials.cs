namespace MelvoVex.Communications.Isds.Models
{
    /// <summary>
    /// UseTest switches every endpoint, including VoDZ, to the test environment.
    /// </summary>
    public class IsdsCredentials
    {
        public string Login { get; set; } = "";
        public string Password { get; set; } = "";
        /// <summary>
        /// Pokud true, použije se testovací prostředí ISDS.
        /// </summary>
        public bool UseTest { get; set; }
    }
}
