// Stand-in for the host application PRESTACONNECT.exe (the Sage 100c / PrestaShop link): only what
// the updater reads from it by reflection and from its .exe.config. Its Main only starts and ends.
using System.Configuration;

namespace PRESTACONNECT
{
    internal static class Program
    {
        private static int Main() { return 0; }
    }
}

namespace PRESTACONNECT.Properties
{
    /// <summary>Reglages compiles : les valeurs par defaut sont celles que la config livree reprend.</summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        [ApplicationScopedSetting]
        [DefaultSettingValue("Data Source=(local);Initial Catalog=PRESTACONNECT;Integrated Security=True")]
        [SpecialSetting(SpecialSetting.ConnectionString)]
        public string PRESTACONNECTConnectionString { get { return (string)this["PRESTACONNECTConnectionString"]; } }

        [ApplicationScopedSetting]
        [DefaultSettingValue("Data Source=(local);Initial Catalog=SAGE;Integrated Security=True")]
        [SpecialSetting(SpecialSetting.ConnectionString)]
        public string SAGEConnectionString { get { return (string)this["SAGEConnectionString"]; } }

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string PRESTASHOPConnectionString { get { return (string)this["PRESTASHOPConnectionString"]; } }

        [ApplicationScopedSetting]
        [DefaultSettingValue("Aucun")]
        public string MySQLSecurityMode { get { return (string)this["MySQLSecurityMode"]; } }

        [ApplicationScopedSetting]
        [DefaultSettingValue("ps_")]
        public string Prestashop_Prefix { get { return (string)this["Prestashop_Prefix"]; } }
    }
}
