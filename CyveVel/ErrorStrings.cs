/*
 * Turns an integer result code into a message for display through one switch; codes 0 to 8 and 11
 * have fixed texts.
 */
namespace CyveVel
{
    /// <summary>Persian text for the result codes of ScaleConnector.</summary>
    public static class ErrorStrings
    {
        public static string GetError(int code)
        {
            switch (code)
            {
                case 0: return "عملیات با موفقیت انجام شد";
                case 1: return "ترازو متصل نیست";
                case 2: return "پاسخ ترازو نامعتبر است";
                case 3: return "خطا در انجام عملیات";
                case 4: return "ترازو مشغول است";
                case 5: return "پاسخی از ترازو دریافت نشد";
                case 6: return "خطا در آماده سازی اطلاعات";
                case 7: return "ترازو قبلا متصل شده است";
                case 8: return "اطلاعات مورد نظر در ترازو یافت نشد";
                case 11: return "این نسخه ترازو پشتیبانی نمی شود";
                // Codes 9, 10, any negative and any above 11 share a generic unknown-error text
                // with the number appended, e.g. 12 yields that text followed by 12.
                default: return "خطای ناشناخته " + code;
            }
        }
    }
}
