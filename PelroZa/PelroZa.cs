namespace PelroZa
{
    public partial class PelroZa
    {
        public PelroZa(string connectionString)
        {
            ConnectonString = connectionString;
        }
    }
}
