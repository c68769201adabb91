namespace ObreVia.Core.API
{
    /// <summary>
    /// Saved sign-in of the desktop user; the program stores it in its own way.
    /// </summary>
    public interface ISession
    {
        string UserName { get; set; }
        string Password { get; set; }
        string TFASecret { get; set; }
        void Save();
    }
}
