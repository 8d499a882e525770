using System;

namespace TeldaVo
{
    //消息参数类型
    public enum ParameterType
    {
        /// <summary>
        /// Every value is set explicitly, so inserting or reordering members changes the integer
        /// sent for a parameter.
        /// </summary>
        PrintBackGround = 0,	//是否显示并打印标签的背景图案
        OnlyPLUKeySale = 1,	//每件商品结算时必须按动商品键
        LabelAlign = 2,		//标签打印里左对齐 0， 右对齐 1， 中对齐2
        PrintDefaultLabel = 3,		//是否打印默认标签格式
        PaperType = 4,		//纸张类型：0标签打印纸张，1收据纸张
        ReceiptDateFormat = 5,		//收据显示日期类型：0年月日，1月日年，2日月年
        PrintUnitInPrice = 6,		//是否在收据单价上显示公斤单位
        PrintUnit = 7,		//小票上打印单位显示格式 参见UnitType Enum
        UseUnit1 = 8,		//是否使用斤做单位1
        UseUnit2 = 9,		//是否使用磅做单位2
        DotCount = 10,		//小数点后位数
        OptionsLock = 11,		//是否需要输入选项菜单密码
        AccountLock = 12,		//是否需要输入结账菜单密码
        DiscountLock = 13,		//是否需要输入折扣菜单密码
        EditPLULock = 14,		//是否需要输入商品维护菜单密码
        AmountDotCount = 15,		//金额小数点后位数
        DefaultBarcodeType = 16,		//默认条码类型，具体参考条码类型Enum
        OptionsPassword = 17,		//选项菜单密码
        AccountPassword = 18,		//结账菜单密码
        DiscountPassword = 19,		//折扣菜单密码 
        EditPLUPassword = 20,		//商品维护菜单密码
        PrintTimeInReceipt = 21,		//是否打印时间在收据上
        RoundSetup = 22,		//金额设置 四舍五入 0，先进位后四舍五入 1，忽略角以下 2，忽略分以下 3
        YearFormat = 23,		//年显示格式 2位 0，4位 1
        PrintDelay = 24,		//加印延时
        PrintDelMark = 25,		//是否打印删除代码标记
        EditPriceLock = 26,		//价格维护菜单加锁
        EditPricePassword = 27,		//价格维护菜单密码
        PrintSourcePriceInBarcode = 28,		//是否在条码里打印批发价格
        PrintWeightInBothPackage = 29,		//用户外包装是否打印重量
        DefaultMessage1 = 30,		//默认标签附加信息1
        DefaultMessage2 = 31,		//默认标签附加信息2
        BarcodeWidthMode = 32,		//条码宽度类型 宽度600点显示为 0，宽度560点显示为 1
        /// <summary>
        /// Entries marked 启用 0 禁用 1 take 0 as enabled, so writing 1 for "on" turns them off.
        /// </summary>
        LabelRotate = 33,		//标签旋转打印 启用 0 禁用 1
        UpdateTime = 34,		//时间自动更新 禁用 0 1次/小时 1 1次/天 2
        AntiWind = 35,		//防风处理 启用 0 禁用 1
        TareLock = 36,			//皮重菜单加锁 启用 0 禁用 1
        TarePassword = 37,		//皮重菜单密码
        DisplayDensity = 38,		//LCD显示密度控制 范围15~30
        PrintSourceInPrice = 39,		//是否打印批发价格在标签小数位下 0不打印 1打印
        SelfDateSub1 = 40,		    //用户主动下一天操作是否需要密码0不需要 1需要
        NotGetLabelBackStep = 41,	//无收据工作模式下走纸不再后退禁用 0 启用 1
        PriceLock = 42,			//价格维护菜单加锁 启用 0 禁用 1
        Dis23Dep = 43,		    //短2位部门在LCD上显示禁用 0 启用 1
        BillFullWarn = 44,		//收据无足够空间打印一条记录是否警告操作员禁用 0 启用 1
        Sheft364PrintNil = 45,	//只摆放364打印商品清单禁用 0 启用 1
        SaleDays = 46,		    //设置商品保质期上限 范围 0～999
        BarcodeTypeSetB1 = 47,
        BarcodeTypeSetB2 = 48,
        BarcodeTypeSetB3 = 49,
        BarcodeTypeSetB4 = 50,
        BarcodeTypeSetB5 = 51,
        BarcodeTypeSetB6 = 52,
        ZeroWeightPrint = 53,		//零重量是否可以称量销售和打印 启用 0 禁用 1
        UseDoubleMessage = 54,		//同时使用附加信息1，2 禁用 0 启用 1
        ReceiptFormat = 55,		//设置当前收据格式
        PluNameAlign = 56,		//设置商品名在条码左对齐 0 右对齐 1
        PrintTestPage = 57,		//打印测试页 启用 0 禁用 1
        CheckPrintCover = 58,		//大秤打印盖子是否关闭 启用 0 禁用 1
        ZeroPriceCheck = 59,		//是否自动检测零价格商品 启用 0 禁用 1
        ChangePricePrintMode = 60,		//订制的小票打印格式
        ItemCodePrintLen = 61,		//设置商品编号在收据上的取值长度
        NetWorkSell = 62,		//设置是否在网络销售 启用 0 禁用 1
        QuickInputPrice = 63,		//设置是否可以手动输入单价 启用 0 禁用 1
        Lp1Peripheral = 64,		//LP1的附件类型
        PresetPrintCount = 65,		//预印多少张标签
        /// <summary>
        /// Each BarcodeTypeSetBn_High is exactly 19 above its BarcodeTypeSetBn (47 to 66, through
        /// 52 to 71), so renumbering one group breaks that pairing.
        /// </summary>
        BarcodeTypeSetB1_High = 66,
        BarcodeTypeSetB2_High = 67,
        BarcodeTypeSetB3_High = 68,
        BarcodeTypeSetB4_High = 69,
        BarcodeTypeSetB5_High = 70,
        BarcodeTypeSetB6_High = 71,
        PrePrintSetp = 72,
        AllowContinueTare = 73,
        ManualInputTare = 74,
        PreTare = 75,
        AutoCancelTare = 76,
        AutoFeedSet = 77,
        AllowTareWeight = 78,
        MaxChangePrice = 79,
        TraceSearchMode = 80,
        ReceiptPrintPLUBarcode = 81,
        ReceiptPrintTotalBarcode = 82,
        Clerkmode = 83,
        CleanBarSerialNo = 84,
        ZeroPricePrint = 85,
        FTVDMode = 86,
        PreFeedStep = 87,
        PLULiveDays = 88,
        ADDisplayMode = 89,
        ADFlickerMode = 90,
        ParamPrint = 91,
        M3DefaultLabel = 92,
        DefaultBarcode = 93,
        MoneytaryPlace = 94,	//货币符号位置
        PcsWeightNull = 95,	//pcsweight为0时不打印重量
        SYS_ACCUMULATIONSALE = 96,	//累积重销，该参数为为0不累积重销，为1为累积重销
        SYS_ACCSALE_LABEL = 97,	//累积重销时小票标签上字符设置
        SYS_COUNTORLABEL = 98,	//功能键
        SYS_DISP_PRICE_TOTAL = 99,  //liveLcd 上单价，总金额显示权限
        SYS_FISCALMODE = 100,
        SYS_STOCKID = 101,//主机序列号
        SYS_DEVICEID = 102,//设备分机号
        SYS_NETWORKDEP = 103,//部门网络功能，为0无，为1有
        DepartmentID = 104,//部门号
    }

    //纸张类型
    public enum PaperType
    {
        /// <summary>
        /// These are the values for ParameterType.PaperType (0 label, 1 receipt).
        /// </summary>
        Label = 0,		//标签纸换新
        Receipt = 1		//收据纸
    }

    //条码类型
    public enum BarcodeType
    {
        NotPrint = 0,		//不打印条码
        /// <summary>
        /// Total shares this enum with the printable types but is a count, so code listing types
        /// should not treat 150 as one.
        /// </summary>
        Total = 150,		//条码表的总个数
        Type1 = 151,		//条码表的类型一
        Type2 = 152		//条码表的类型二
    }

    //单位类型
    public enum UnitType
    {
        /// <summary>
        /// g50 is 0, so an unset UnitType field reads as 50g, not g.
        /// </summary>
        g50 = 0,  //50g
        g = 1,		//g
        g10 = 2,		//10g
        g100 = 3,		//100g
        kg = 4,		//kg
        oz = 5,		//oz
        lb = 6,		//lb
        g500 = 7,		//500g
        g600 = 8,		//600g
        PCSg = 9,		//pcs/g
        PCS = 10,		//pcs
    }

    //商品单位类型
    public enum PluUnitType
    {
        /// <summary>
        /// These keep the same numbers as the matching UnitType members, so casting between the two
        /// enums keeps the unit. There is no 0 member, so an unset value has no name.
        /// </summary>
        kg = 4,		//kg
        oz = 5,		//oz
        lb = 6,		//lb
        PCS = 10,		//pcs
    }

    //是否打印条码
    public enum PrintType
    {
        NotPrint = 0,		//不打印条码
        /// <summary>
        /// Print is 8, not 1, so test against Print rather than treating any nonzero value as true.
        /// </summary>
        Print = 8		//打印条码
    }

    //标签设置里其它标签中的条码打印格式
    public enum LabelFormatType
    {
        /// <summary>
        /// Numbering starts at 1, so default(LabelFormatType) is 0 and matches no member.
        /// </summary>
        LabelWithLogo = 1,		//带LOGO的标签
        SimpleLabel,		        //简化的标签
        LabelWithSaleDate,		    //带销售日期的标签
        LabelWithValidDate		    //带保质期的标签
    }

    //返回提示信息
    enum Messages
    {
        /// <summary>
        /// Only 0 is success. 1 means continue, so a nonzero code is not always a failure.
        /// </summary>
        ASSDK_Err_Success = 0, 		//执行成功
        ASSDK_Err_Progress = 1, 		//继续执行
        ASSDK_Err_Terminate = 2, 	//终止执行
        DeviceNotConnected = 3,      //打印头连接失败
        DeviceBusy = 4,          //设备忙
        UnhandeledError = 5,     //该设备不支持的功能
        DeviceHaveNotSaleRecord= 6, //无统计记录
        DeviceHaveNotPLU= 7, //无商品信息

        /// <summary>
        /// Codes from 256 up are SDK manager errors. Those below are device outcomes, and 262 and
        /// 263 are unassigned.
        /// </summary>
        ASSDK_Err_AlreadyInitialize = 256, 		// SDK管理器已经初始化，不能二次初始化
        ASSDK_Err_NotInitialize = 257, 		// SDK管理器还未初始化
        ASSDK_Err_DeviceNotExists = 258, 		// 通知的设备不存在
        ASSDK_Err_ProtocolTypeNotSupport = 259, 	// 不支持的协议类型
        ASSDK_Err_DataTypeNotSupportProc = 260, 	// 该数据类型不支持该操作
        ASSDK_Err_DataTypeNotSupport = 261, 		// 该设备不支持该类型的数据
        ASSDK_Err_CannotOpenInputFile = 264, 		// 装入文件时，打开商品文件出错
        ASSDK_Err_ImportDataFailed = 265, 		// 装入文件时发生致命错误，系统停止装入文件
        ASSDK_Err_CommDataFailed = 266, 			// 与设备通信时发生错误
        ASSDK_Err_ParseDataFailed = 267, 		// 数据解析错误
        ASSDK_Err_InvalidCodePage = 268, 		// 输入的代码页非法
        ASSDK_Err_CannotCreateOutputFile = 269, 	// 创建输出文件时，创建商品文件出错
    }

    //类TextItems
    public class TextItems
    {
        //小票头部
        public string HeadText { get; set; }
        //小票尾部
        public string TailText { get; set; }
        //Lcd前的文字描述
        public string LCDText { get; set; }
        //操作结果
        public int Result { get; set; }
    }
}
