using System.Configuration;

namespace ValneNo
{
    /// <summary>The program's user settings; Save() writes them to the user's config file.</summary>
    public sealed class ValneNoetting : ApplicationSettingsBase
    {
        public static ValneNoetting Default { get; } = (ValneNoetting)Synchronized(new ValneNoetting());

        [UserScopedSetting]
        [DefaultSettingValue("Data Source=127.0.0.1,1433;Initial Catalog=DorbevikScale;User ID=sa;Password=sa;Connect Timeout=5")]
        public string ConnectionString
        {
            get { return (string)this["ConnectionString"]; }
            set { this["ConnectionString"] = value; }
        }

        /// <summary>Sales are also written for the Holoo accounting program.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool WorkWithHoloo
        {
            get { return (bool)this["WorkWithHoloo"]; }
            set { this["WorkWithHoloo"] = value; }
        }

        /// <summary>The database triggers fill DORBEVIK_Total and DORBEVIK_Detail from each sale log.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool InsertWithTrigger
        {
            get { return (bool)this["InsertWithTrigger"]; }
            set { this["InsertWithTrigger"] = value; }
        }

        /// <summary>Products are matched by IndexBarcode instead of PluNo.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool LannoBexMode
        {
            get { return (bool)this["LannoBexMode"]; }
            set { this["LannoBexMode"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool DisablePLUGroup
        {
            get { return (bool)this["DisablePLUGroup"]; }
            set { this["DisablePLUGroup"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool ChangePriceLog
        {
            get { return (bool)this["ChangePriceLog"]; }
            set { this["ChangePriceLog"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AutoExportPriceLog
        {
            get { return (bool)this["AutoExportPriceLog"]; }
            set { this["AutoExportPriceLog"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool DisableKeyGroup
        {
            get { return (bool)this["DisableKeyGroup"]; }
            set { this["DisableKeyGroup"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool EnabelCAclas
        {
            get { return (bool)this["EnabelCAclas"]; }
            set { this["EnabelCAclas"] = value; }
        }

        /// <summary>PLUS sale prices are stored in tomans.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ConvertToToman
        {
            get { return (bool)this["ConvertToToman"]; }
            set { this["ConvertToToman"] = value; }
        }
    }
}
