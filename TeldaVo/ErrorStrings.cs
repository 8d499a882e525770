namespace TeldaVo
{
    /// <summary>Persian text for the Messages result codes of ScaleConnector.</summary>
    public static class ErrorStrings
    {
        public static string GetError(int code)
        {
            switch ((Messages)code)
            {
                case Messages.ASSDK_Err_Success: return "عملیات با موفقیت انجام شد";
                case Messages.ASSDK_Err_Progress: return "عملیات در حال انجام است";
                case Messages.ASSDK_Err_Terminate: return "عملیات متوقف شد";
                case Messages.DeviceNotConnected: return "ترازو متصل نیست";
                case Messages.DeviceBusy: return "ترازو مشغول است";
                case Messages.UnhandeledError: return "این عملیات در ترازو پشتیبانی نمی شود";
                case Messages.DeviceHaveNotSaleRecord: return "فاکتوری در ترازو وجود ندارد";
                case Messages.DeviceHaveNotPLU: return "کالایی در ترازو وجود ندارد";
                case Messages.ASSDK_Err_AlreadyInitialize: return "ارتباط با ترازو قبلا آماده شده است";
                case Messages.ASSDK_Err_NotInitialize: return "ارتباط با ترازو آماده نشده است";
                case Messages.ASSDK_Err_DeviceNotExists: return "ترازو وجود ندارد";
                case Messages.ASSDK_Err_ProtocolTypeNotSupport: return "نوع پروتکل پشتیبانی نمی شود";
                case Messages.ASSDK_Err_DataTypeNotSupportProc: return "این عملیات برای این نوع داده پشتیبانی نمی شود";
                case Messages.ASSDK_Err_DataTypeNotSupport: return "ترازو این نوع داده را پشتیبانی نمی کند";
                case Messages.ASSDK_Err_CannotOpenInputFile: return "فایل ورودی باز نشد";
                case Messages.ASSDK_Err_ImportDataFailed: return "بارگذاری فایل با خطا متوقف شد";
                case Messages.ASSDK_Err_CommDataFailed: return "خطا در ارتباط با ترازو";
                case Messages.ASSDK_Err_ParseDataFailed: return "خطا در خواندن اطلاعات ترازو";
                case Messages.ASSDK_Err_InvalidCodePage: return "کدپیج نامعتبر است";
                case Messages.ASSDK_Err_CannotCreateOutputFile: return "فایل خروجی ایجاد نشد";
                default: return "خطای ناشناخته " + code;
            }
        }
    }
}
