namespace PelroZa
{
    /// <summary>Persian text for the return codes of PelroZa's data methods (the Messages values).</summary>
    public static class Result
    {
        public static string GetResult(int code)
        {
            switch (code)
            {
                case (int)Messages.Done: return "موفق";
                case (int)Messages.CannotAccessSQL: return "ناموفق، دسترسی به پایگاه داده ممکن نیست";
                case (int)Messages.DataInTabelisNotCorrect: return "ناموفق، اطلاعات صحیح نیست";
                case (int)Messages.DuplicateLogReceived: return "فاکتور تکراری دریافت شد";
                case (int)Messages.CannotaddKey: return "ناموفق، کلید سریع اضافه نشد";
                default: return "ناموفق";
            }
        }
    }
}
