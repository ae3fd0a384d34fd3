using System;

namespace SQLSprocCompareLibrary.Database
{
    /// <summary>
    /// Where a DB connects: the server, the database and either a SQL login or Windows
    /// authentication.
    /// </summary>
    public class ConInfo
    {
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool WindowsAuthentication { get; set; }
    }
}
