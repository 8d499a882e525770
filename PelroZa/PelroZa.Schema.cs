/*
 * Builds the SQL Server schema for scale data: a database, lookup, item, key, log, sale and
 * price-change tables, triggers that copy each new DORBEVIK_Logs row into DORBEVIK_Detail and
 * DORBEVIK_Total, and views that expose a change counter. CreateTables picks one SQL batch by
 * number and runs it. DeleteTriggers removes the triggers, and CreateDataBase issues CREATE
 * DATABASE. All three open a new connection from ConnectonString, so it must be set before any
 * call. None of them throws to the caller: each turns any exception into an error-log entry and
 * returns code 1, or returns 0 on success.
 */
using System;
using System.Data.SqlClient;

namespace PelroZa
{
    public partial class PelroZa
    {
        /// <summary>
        /// Read by every method here to open a fresh connection for each call. The objects that
        /// CreateTables makes are created under dbo in whatever database this string opens into.
        /// CreateDataBase does not change it, so a database created there is not used by later
        /// calls unless the string is changed to name it.
        /// </summary>
        public string ConnectonString { get; set; }

        /// <summary>
        /// Builds one schema object per call, picked by Table from 1 to 16, and runs it as a single
        /// batch. It returns 0 on success and 1 on any failure, and logs the failure message. The
        /// caller must create ItemClass (1) and Store (3) before the tables that hold foreign keys
        /// to them (4, 8 and 9), and must create DORBEVIK_Logs (6) before its triggers (10 to 12).
        /// Otherwise the batch fails and the result is 1.
        /// </summary>
        internal int CreateTables(int Table, bool insertwithtriger)
        {
            // If Table is outside 1 to 16, no branch assigns sql and it stays empty.
            // ExecuteNonQuery then throws because the command has no text, and the catch block
            // turns that into a return value of 1.
            string sql = "";

            // ItemClassCode is varchar, so both the seeded value 0 and the DEFAULT((0)) in
            // DORBEVIK_Item and DORBEVIK_Scale convert to the string '0'. That is why those
            // defaults match the seeded key.
            if (Table == 1)
            {
                // Seeds item class code 0 because the ItemClassCode columns of DORBEVIK_Item and
                // DORBEVIK_Scale default to 0 and hold a foreign key to this table. Without the
                // row, an insert that relies on that default fails the key check.
                sql = "SET ANSI_NULLS ON " +
                            " SET QUOTED_IDENTIFIER ON " +
                            " CREATE TABLE[dbo].[DORBEVIK_ItemClass]( " +
                            "    [ItemClassCode][varchar](50) NOT NULL, " +
                            "    [ItemClassName] [nvarchar](100) NULL, " +
                            "    [Descriptions][nvarchar](150) NULL, " +
                            "    CONSTRAINT[PK_DORBEVIK_ItemClass] PRIMARY KEY CLUSTERED ( " +
                            "    [ItemClassCode] ASC " +
                            "    ) ON[PRIMARY] " +
                            "    ) ON[PRIMARY] " +
                            " insert into DORBEVIK_ItemClass(ItemClassCode, ItemClassName, Descriptions) values(0,N'پیشفرض',N'گروه پیشفرض') ";
            }
            if (Table == 2)
            {
                // Without triggers, TotalID is an IDENTITY column. With triggers,
                // InT_Dorbevik_total writes the ID of the DORBEVIK_Logs row into TotalID itself,
                // so the column must not be IDENTITY. An explicit value into an IDENTITY column
                // would be rejected.
                if (!insertwithtriger)
                {
                    // ItemBarcode, not TotalID, is the clustered primary key in both variants. Two
                    // rows with the same ItemBarcode are rejected even though each would get a
                    // distinct TotalID. The discount and tax columns default to 0, so an insert
                    // that omits them stores 0 rather than NULL.
                    sql = "SET ANSI_NULLS ON " +
                                " SET QUOTED_IDENTIFIER ON " +
                                " CREATE TABLE[dbo].[DORBEVIK_Total]( " +
                                "    [TotalID][int] IDENTITY(1, 1) NOT NULL, " +
                                "    [ScaleID] [int] NOT NULL, " +
                                "    [SaleDateTime] [smalldatetime]NULL, " +
                                "    [LableStatus][int] NULL CONSTRAINT[DF_DORBEVIK_Total_LableStatus]  DEFAULT((0)), " +
                                "    [ReceiptNo][int] NULL, " +
                                "    [TotalBarcode][varchar](50) NULL, " +
                                "    [ItemBarcode][varchar](50) NOT NULL, " +
                                "    [NTrans] [int] NULL, " +
                                "    [SubDiscAmt][int] NULL CONSTRAINT[DF_DORBEVIK_Total_SubDiscAmt]  DEFAULT((0)), " +
                                "    [DiscAmt][int] NULL CONSTRAINT[DF_DORBEVIK_Total_DiscAmt]  DEFAULT((0)), " +
                                "    [AmtOfATax][int] NULL CONSTRAINT[DF_DORBEVIK_Total_AmtOfATax]  DEFAULT((0)), " +
                                "    [AmtOfVTax][int] NULL CONSTRAINT[DF_DORBEVIK_Total_AmtOfVTax]  DEFAULT((0)), " +
                                "    [PriceWTax][int] NULL CONSTRAINT[DF_DORBEVIK_Total_PriceWTax]  DEFAULT((0)), " +
                                "    [ClerkNo][int] NULL, " +
                                "    CONSTRAINT[PK_DORBEVIK_Total] PRIMARY KEY CLUSTERED ( " +
                                "    [ItemBarcode] ASC " +
                                ") ON[PRIMARY] " +
                                ") ON[PRIMARY] ";
                }
                else
                {
                    // ItemBarcode is the primary key here, and the trigger fills it with the
                    // composed TotalID. A second log row that yields the same composed value makes
                    // the trigger's insert fail. Because an AFTER trigger runs inside the
                    // inserting statement's transaction, that insert into DORBEVIK_Logs is rolled
                    // back as well.
                    sql = "SET ANSI_NULLS ON " +
                                " SET QUOTED_IDENTIFIER ON " +
                                " CREATE TABLE[dbo].[DORBEVIK_Total]( " +
                                "[TotalID] [int] NOT NULL, " +
                                "    [ScaleID] [int] NOT NULL, " +
                                "    [SaleDateTime] [smalldatetime]NULL, " +
                                "    [LableStatus][int] NULL CONSTRAINT[DF_DORBEVIK_Total_LableStatus]  DEFAULT((0)), " +
                                "    [ReceiptNo][int] NULL, " +
                                "    [TotalBarcode][varchar](50) NULL, " +
                                "    [ItemBarcode][varchar](50) NOT NULL, " +
                                "    [NTrans] [int] NULL, " +
                                "    [SubDiscAmt][int] NULL CONSTRAINT[DF_DORBEVIK_Total_SubDiscAmt]  DEFAULT((0)), " +
                                "    [DiscAmt][int] NULL CONSTRAINT[DF_DORBEVIK_Total_DiscAmt]  DEFAULT((0)), " +
                                "    [AmtOfATax][int] NULL CONSTRAINT[DF_DORBEVIK_Total_AmtOfATax]  DEFAULT((0)), " +
                                "    [AmtOfVTax][int] NULL CONSTRAINT[DF_DORBEVIK_Total_AmtOfVTax]  DEFAULT((0)), " +
                                "    [PriceWTax][int] NULL CONSTRAINT[DF_DORBEVIK_Total_PriceWTax]  DEFAULT((0)), " +
                                "    [ClerkNo][int] NULL, " +
                                "    CONSTRAINT[PK_DORBEVIK_Total] PRIMARY KEY CLUSTERED ( " +
                                "    [ItemBarcode] ASC " +
                                ") ON[PRIMARY] " +
                                ") ON[PRIMARY] ";
                }
            }

            if (Table == 3)
            {
                // Seeds store code 0 for the same reason: DORBEVIK_Scale.StoreCode defaults to 0
                // and references this table.
                sql = " SET ANSI_NULLS ON " +
                            " SET QUOTED_IDENTIFIER ON " +
                            " CREATE TABLE[dbo].[DORBEVIK_Store]( " +
                            "    [StoreCode][varchar](50) NOT NULL, " +
                            "    [StoreName] [nvarchar](100) NULL, " +
                            "    [Descriptions][nvarchar](150) NULL, " +
                            "    CONSTRAINT[PK_DORBEVIK_Store] PRIMARY KEY CLUSTERED ( " +
                            "    [StoreCode] ASC " +
                            "    ) ON[PRIMARY] " +
                            "    ) ON[PRIMARY] " +
                            " insert into DORBEVIK_Store(StoreCode, StoreName, Descriptions) values(0,N'پیشفرض',N'شعبه پیشفرض') ";
            }

            if (Table == 4)
            {
                // The table has no primary key, so the same page, key and PLU combination can be
                // stored more than once. The ALTER TABLE steps need DORBEVIK_ItemClass (1) to
                // exist. The timestamp column is a rowversion that the server fills on every
                // insert and update, so inserts must not supply it. DORBEVIK_ViewKey (15) reads
                // it.
                sql = " SET ANSI_NULLS ON " +
                            " SET QUOTED_IDENTIFIER ON " +
                            " CREATE TABLE[dbo].[DORBEVIK_KeyAssignment]( " +
                            "    [ItemClassCode][varchar](50) NOT NULL, " +
                            "    [PageNo] [int] NOT NULL, " +
                            "    [KeyNo] [int] NOT NULL, " +
                            "    [PluNo] [int] NOT NULL, " +
                            "    [TimeStamp] [timestamp] NOT NULL " +
                            "    ) ON[PRIMARY] " +
                            " ALTER TABLE[dbo].[DORBEVIK_KeyAssignment] WITH CHECK ADD CONSTRAINT[FK_DORBEVIK_KeyAssignment_DORBEVIK_ItemClass] FOREIGN KEY([ItemClassCode]) " +
                            " REFERENCES[dbo].[DORBEVIK_ItemClass] ([ItemClassCode]) " +
                            " ALTER TABLE[dbo].[DORBEVIK_KeyAssignment] CHECK CONSTRAINT[FK_DORBEVIK_KeyAssignment_DORBEVIK_ItemClass] ";
            }

            if (Table == 5)
            {
                // TotalID here holds the DORBEVIK_Logs ID written by the detail triggers, not
                // DORBEVIK_Total.TotalID. DetailID stays IDENTITY because the triggers never
                // supply it.
                sql = " SET ANSI_NULLS ON " +
                            " SET QUOTED_IDENTIFIER ON " +
                            " CREATE TABLE[dbo].[DORBEVIK_Detail]( " +
                            "    [DetailID][int] IDENTITY(1, 1) NOT NULL, " +
                            "    [TotalID] [int] NOT NULL, " +
                            "    [TotalBarcode] [varchar](50) NULL, " +
                            "    [ItemBarcode][varchar](50) NOT NULL, " +
                            "    [TransNo] [int] NULL, " +
                            "    [PluNo] [int] NULL, " +
                            "    [Weight] [float] NULL CONSTRAINT[DF_DORBEVIK_Detail_Weight]  DEFAULT((0)), " +
                            "    [QTY] [float] NULL CONSTRAINT[DF_DORBEVIK_Detail_QTY]  DEFAULT((0)), " +
                            "    [Uprice] [int] NULL, " +
                            "    [UpriceAfDisc] [int] NULL CONSTRAINT[DF_DORBEVIK_Detail_UpriceAfDisc]  DEFAULT((0)), " +
                            "    [StPointDiscStat] [int] NULL CONSTRAINT[DF_DORBEVIK_Detail_StPointDiscStat]  DEFAULT((0)), " +
                            "    [TTLPriceDiscAmt] [int] NULL CONSTRAINT[DF_DORBEVIK_Detail_TTLPriceDiscAmt]  DEFAULT((0)), " +
                            "    [ActPrice] [int] NULL, " +
                            "    [TaxRtNo] [int] NULL CONSTRAINT[DF_DORBEVIK_Detail_TaxRtNo]  DEFAULT((0)), " +
                            "    [ItemStatus] [int] NULL, " +
                            " CONSTRAINT[PK_DORBEVIK_Detail] PRIMARY KEY CLUSTERED ( " +
                            "    [DetailID] ASC " +
                            ") ON[PRIMARY] " +
                            ") ON[PRIMARY] ";
            }

            if (Table == 6)
            {
                // ID is the identity value that the three triggers (10 to 12) copy into
                // DORBEVIK_Detail.TotalID and DORBEVIK_Total.TotalID. DeviceNo is varchar, but the
                // triggers multiply it by a bigint, which converts it to a number. A DeviceNo that
                // is not numeric makes the trigger fail, and that undoes the insert into this
                // table as well.
                sql = " SET ANSI_NULLS ON " +
                            " SET QUOTED_IDENTIFIER ON " +
                            " CREATE TABLE[dbo].[DORBEVIK_Logs]( " +
                            "    [ID][int] IDENTITY(1, 1) NOT NULL, " +
                            "    [DeviceNo] [varchar](13) NOT NULL, " +
                            "    [Identify] [nvarchar](50) NULL, " +
                            "    [DateTime][datetime] NOT NULL, " +
                            "    [FID] [int] NOT NULL, " +
                            "    [SID] [int] NOT NULL, " +
                            "    [Salesman] [int] NOT NULL, " +
                            "    [SubID] [int] NOT NULL, " +
                            "    [TotalPrice] [float] NOT NULL, " +
                            "    [PLU] [int] NOT NULL, " +
                            "    [Class] [int] NOT NULL, " +
                            "    [Dept] [int] NOT NULL, " +
                            "    [Amount] [float] NOT NULL, " +
                            "    [Unit] [int] NOT NULL, " +
                            "    [LogType] [int] NOT NULL, " +
                            "    [Tax] [float] NOT NULL, " +
                            "    [Text1] [nvarchar](50) NULL, " +
                            "    [Text2][nvarchar](50) NULL, " +
                            "    [Text3][nvarchar](50) NULL, " +
                            "    [Text4][nvarchar](50) NULL, " +
                            "    [UnitPrice][float] NOT NULL, " +
                            "    [CoFID] [int] NOT NULL, " +
                            "    [PLUName] [nvarchar](50) NOT NULL, " +
                            "PRIMARY KEY CLUSTERED( " +
                            "    [ID] ASC " +
                            ") ON[PRIMARY] " +
                            ") ON[PRIMARY] ";
            }

            if (Table == 7)
            {
                // Same column layout as DORBEVIK_Logs, but no trigger in this file is defined on
                // it. Rows inserted here therefore produce no detail or total rows.
                sql = " SET ANSI_NULLS ON " +
                            " SET QUOTED_IDENTIFIER ON " +
                            " CREATE TABLE[dbo].[JHMA_Logs]( " +
                            "    [ID][int] IDENTITY(1, 1) NOT NULL, " +
                            "    [DeviceNo] [varchar](13) NOT NULL, " +
                            "    [Identify] [nvarchar](50) NULL, " +
                            "    [DateTime][datetime] NOT NULL, " +
                            "    [FID] [int] NOT NULL, " +
                            "    [SID] [int] NOT NULL, " +
                            "    [Salesman] [int] NOT NULL, " +
                            "    [SubID] [int] NOT NULL, " +
                            "    [TotalPrice] [float] NOT NULL, " +
                            "    [PLU] [int] NOT NULL, " +
                            "    [Class] [int] NOT NULL, " +
                            "    [Dept] [int] NOT NULL, " +
                            "    [Amount] [float] NOT NULL, " +
                            "    [Unit] [int] NOT NULL, " +
                            "    [LogType] [int] NOT NULL, " +
                            "    [Tax] [float] NOT NULL, " +
                            "    [Text1] [nvarchar](50) NULL, " +
                            "    [Text2][nvarchar](50) NULL, " +
                            "    [Text3][nvarchar](50) NULL, " +
                            "    [Text4][nvarchar](50) NULL, " +
                            "    [UnitPrice][float] NOT NULL, " +
                            "    [CoFID] [int] NOT NULL, " +
                            "    [PLUName] [nvarchar](50) NOT NULL, " +
                            "PRIMARY KEY CLUSTERED( " +
                            "    [ID] ASC " +
                            ") ON[PRIMARY] " +
                            ") ON[PRIMARY] ";
            }

            if (Table == 8)
            {
                // The table has no primary key, so nothing here stops two rows from sharing a
                // PluNo. The ALTER TABLE steps need DORBEVIK_ItemClass (1). New rows default to
                // DeleteFlag 0 and SendFlag 1. ItemCode and IndexBarcode default to the string
                // '0'. The rowversion TimeStamp column feeds DORBEVIK_ViewPlu (14).
                sql = " SET ANSI_NULLS ON " +
                            " SET QUOTED_IDENTIFIER ON " +
                            " CREATE TABLE[dbo].[DORBEVIK_Item]( " +
                            "    [ID][int] NULL, " +
                            "    [IDitem] [int] NULL, " +
                            "    [ItemClassCode][varchar](50) NOT NULL CONSTRAINT[DF_DORBEVIK_Item_ItemClassCode] DEFAULT((0)), " +
                            "    [PluNo][int] NOT NULL, " +
                            "    [PluUnit] [int] NULL CONSTRAINT[DF_DORBEVIK_Item_WeightUnit]  DEFAULT((3)), " +
                            "    [UnitPrice][int] NULL CONSTRAINT[DF_DORBEVIK_Item_UPrice]  DEFAULT((0)), " +
                            "    [PrintFormat] [int] NULL CONSTRAINT[DF_DORBEVIK_Item_LabelFormat]  DEFAULT((0)), " +
                            "    [PluCost][int] NULL CONSTRAINT[DF_DORBEVIK_Item_PluCost]  DEFAULT((0)), " +
                            "    [BarFormat][int] NULL CONSTRAINT[DF_DORBEVIK_Item_BarFormat]  DEFAULT((0)), " +
                            "    [BarFlags][int] NULL CONSTRAINT[DF_DORBEVIK_Item_BarFlags]  DEFAULT((0)), " +
                            "    [ItemCode][varchar](10) NULL CONSTRAINT[DF_DORBEVIK_Item_BarItemCode]  DEFAULT((0)), " +
                            "    [IndexBarcode][varchar](50) NULL CONSTRAINT[DF_DORBEVIK_Item_IndexBarcode]  DEFAULT((0)), " +
                            "    [Tare][float] NULL CONSTRAINT[DF_DORBEVIK_Item_Tare]  DEFAULT((0)), " +
                            "    [ShelfDate][int] NULL CONSTRAINT[DF_DORBEVIK_Item_ShelfDate]  DEFAULT((0)), " +
                            "    [ShelfDatePrint][int] NULL CONSTRAINT[DF_DORBEVIK_Item_ShelfDatePrint]  DEFAULT((0)), " +
                            "    [SaleDatePrint][int] NULL CONSTRAINT[DF_DORBEVIK_Item_SaleDatePrint]  DEFAULT((0)), " +
                            "    [SaleTimePrint][int] NULL CONSTRAINT[DF_DORBEVIK_Item_SaleTimePrint]  DEFAULT((0)), " +
                            "    [OnlyTare][int] NULL CONSTRAINT[DF_DORBEVIK_Item_OnlyTare]  DEFAULT((0)), " +
                            "    [TaxNo][int] NULL CONSTRAINT[DF_DORBEVIK_Item_TaxNo]  DEFAULT((0)), " +
                            "    [TaxRate][float] NULL CONSTRAINT[DF_DORBEVIK_Item_TaxRate]  DEFAULT((0)), " +
                            "    [PluName][nvarchar](100) NULL, " +
                            "    [Text1][nvarchar](100) NULL, " +
                            "    [Text2][nvarchar](100) NULL, " +
                            "    [Text3][nvarchar](100) NULL, " +
                            "    [Text4][nvarchar](100) NULL, " +
                            "    [Text5][nvarchar](100) NULL, " +
                            "    [Text6][nvarchar](100) NULL, " +
                            "    [Text7][nvarchar](100) NULL, " +
                            "    [DeleteFlag][int] NULL CONSTRAINT[DF_DORBEVIK_Item_DeleteFlag]  DEFAULT((0)), " +
                            "    [SendFlag] [int] NULL CONSTRAINT [DF_DORBEVIK_Item_SendFlag]  DEFAULT ((1)), " +
                            "    [TimeStamp] [timestamp] NOT NULL " +
                            ") ON[PRIMARY] " +
                            " ALTER TABLE[dbo].[DORBEVIK_Item] WITH CHECK ADD CONSTRAINT[FK_DORBEVIK_Item_DORBEVIK_ItemClass] FOREIGN KEY([ItemClassCode]) " +
                            " REFERENCES[dbo].[DORBEVIK_ItemClass] ([ItemClassCode]) " +
                            " ALTER TABLE[dbo].[DORBEVIK_Item] CHECK CONSTRAINT[FK_DORBEVIK_Item_DORBEVIK_ItemClass] ";
            }

            if (Table == 9)
            {
                // This batch adds two foreign keys, so both DORBEVIK_ItemClass (1) and
                // DORBEVIK_Store (3) must already exist. StoreCode is nullable, and a NULL
                // StoreCode is not checked against DORBEVIK_Store. ItemClassCode cannot be NULL
                // and falls back to '0'. A new scale starts with Status 'Offline'.
                sql = " SET ANSI_NULLS ON " +
                            " SET QUOTED_IDENTIFIER ON " +
                            " CREATE TABLE[dbo].[DORBEVIK_Scale]( " +
                            " \t[ScaleID] [int] NOT NULL, " +
                            "    [Port][int] NOT NULL CONSTRAINT[DF_DORBEVIK_Scale_PORT]  DEFAULT((33581)), " +
                            "    [Mac][varchar](50) NULL, " +
                            "    [StoreCode][varchar](50) NULL CONSTRAINT[DF_DORBEVIK_Scale_StoreCode]  DEFAULT((0)), " +
                            "    [ItemClassCode][varchar](50) NOT NULL CONSTRAINT[DF_DORBEVIK_Scale_ItemClassCode] DEFAULT((0)), " +
                            "    [Category][nvarchar](50) NULL CONSTRAINT[DF_DORBEVIK_Scale_Category]  DEFAULT('LSG'), " +
                            "    [Version][varchar](50) NULL, " +
                            "    [DeviceName][nvarchar](50) NULL, " +
                            "    [StoreName][nvarchar](50) NULL, " +
                            "    [ScaleIP][varchar](20) NOT NULL, " +
                            "    [Status] [varchar](50) NOT NULL CONSTRAINT[DF_DORBEVIK_Scale_Status] DEFAULT('Offline'), " +
                            "    [LastSendItem][varchar](50) NULL CONSTRAINT[DF_DORBEVIK_Scale_LastSendItem]  DEFAULT('0'), " +
                            "    [LastSendKey][varchar](50) NULL CONSTRAINT[DF_DORBEVIK_Scale_LastSendKey]  DEFAULT('0'), " +
                            "    [AutoSendItems][bit] NULL CONSTRAINT[DF_DORBEVIK_Scale_AutoSendItems]  DEFAULT((0)), " +
                            "    [AutoGetInvoice][bit] NULL CONSTRAINT[DF_DORBEVIK_Scale_AutoGetInvoice]  DEFAULT((1)), " +
                            "    [SendScaleDetail][bit] NULL CONSTRAINT[DF_DORBEVIK_Scale_SendScaleDetail]  DEFAULT((0)), " +
                            "    [GetScaleDetail][bit] NULL CONSTRAINT[DF_DORBEVIK_Scale_GetScaleDetail]  DEFAULT((1)), " +
                            "    [Used] [int] NULL CONSTRAINT [DF_DORBEVIK_Scale_Used]  DEFAULT ((1)), " +
                            "  CONSTRAINT[PK_DORBEVIK_Scale] PRIMARY KEY CLUSTERED ( " +
                            "    [ScaleID] ASC " +
                            ") ON[PRIMARY] " +
                            "    ) ON[PRIMARY] " +
                            " ALTER TABLE[dbo].[DORBEVIK_Scale] WITH CHECK ADD CONSTRAINT[FK_DORBEVIK_Scale_DORBEVIK_ItemClass] FOREIGN KEY([ItemClassCode]) " +
                            " REFERENCES[dbo].[DORBEVIK_ItemClass] ([ItemClassCode]) " +
                            " ALTER TABLE[dbo].[DORBEVIK_Scale] CHECK CONSTRAINT[FK_DORBEVIK_Scale_DORBEVIK_ItemClass] " +
                            " ALTER TABLE[dbo].[DORBEVIK_Scale] WITH CHECK ADD CONSTRAINT[FK_DORBEVIK_Scale_DORBEVIK_Store] FOREIGN KEY([StoreCode]) " +
                            " REFERENCES[dbo].[DORBEVIK_Store] ([StoreCode]) " +
                            " ALTER TABLE[dbo].[DORBEVIK_Scale] CHECK CONSTRAINT[FK_DORBEVIK_Scale_DORBEVIK_Store] ";
            }

            if (Table == 10)
            {
                // CREATE TRIGGER must be the first statement of its batch, so this batch cannot
                // begin with SET options as the table batches do. The trailing SET statements are
                // part of the trigger body, because that body runs to the end of the batch. The
                // trigger reads every row of the inserted pseudo-table with Unit 2, so a multi-row
                // insert yields one detail row per matching log row. It stores Amount in QTY,
                // LogType in ItemStatus and Tax in the integer TaxRtNo. Rows with any other Unit
                // value are skipped.
                sql = " Create trigger [dbo].[InT_Dorbevik_detailU2] on [dbo].[DORBEVIK_Logs] after insert as " +
                            " declare @TotalBarcode3 bigint; " +
                            " declare @TotalID1 bigint; " +
                            " set @TotalBarcode3=1000000000; " +
                            " set @TotalID1=1000000000000; " +
                            " insert into DORBEVIK_Detail (TotalID,TotalBarcode,ItemBarcode,TransNo,PluNo,QTY,Uprice,ActPrice,TaxRtNo,ItemStatus) " +
                            " select ID,(25000000000000+DeviceNo*@TotalBarcode3+FID),(2500000000000000+@TotalID1*SubID+DeviceNo*@TotalBarcode3+FID), " +
                            " SubID,PLU,Amount,UnitPrice,TotalPrice,Tax,LogType from inserted where Unit=2; " +
                            " set ansi_nulls on;set quoted_identifier on;";
            }

            if (Table == 11)
            {
                // Same as trigger 10 for rows with Unit 3, except that Amount goes into Weight
                // instead of QTY, so QTY keeps its default of 0. Both triggers fire on the same
                // insert, and each row matches at most one of them by its Unit value.
                sql = " Create trigger [dbo].[InT_Dorbevik_detailU3] on [dbo].[DORBEVIK_Logs] after insert as " +
                            " declare @TotalBarcode3 bigint; " +
                            " declare @TotalID1 bigint; " +
                            " set @TotalID1=1000000000000; " +
                            " set @TotalBarcode3=1000000000; " +
                            " insert into DORBEVIK_Detail (TotalID,TotalBarcode,ItemBarcode,TransNo,PluNo,Weight,Uprice,ActPrice,TaxRtNo,ItemStatus) " +
                            " select ID,(25000000000000+DeviceNo*@TotalBarcode3+FID),(2500000000000000+@TotalID1*SubID+DeviceNo*@TotalBarcode3+FID), " +
                            " SubID,PLU,Amount,UnitPrice,TotalPrice,Tax,LogType from inserted where Unit=3; " +
                            " set ansi_nulls on;set quoted_identifier on;";
            }

            if (Table == 12)
            {
                // Unlike the detail triggers, this trigger has no Unit filter, so every inserted
                // log row gets one total row. The row stores SID as ReceiptNo, SubID as NTrans,
                // Salesman as ClerkNo and DeviceNo as ScaleID, converted to int. TotalID receives
                // the log ID, the same value the detail triggers write. This only works when
                // DORBEVIK_Total was created with insertwithtriger true, because that variant has
                // no identity column. ItemBarcode is built with the same formula as the detail
                // rows, so both share it for one log row.
                sql = " Create trigger [dbo].[InT_Dorbevik_total] on [dbo].[DORBEVIK_Logs] after insert as " +
                            " declare @TotalBarcode3 bigint; " +
                            " declare @TotalID1 bigint; " +
                            " set @TotalBarcode3=1000000000; " +
                            " set @TotalID1=1000000000000 " +
                            " insert into DORBEVIK_Total (TotalID,ScaleID,SaleDateTime,TotalBarcode,ItemBarcode,ReceiptNo,NTrans,ClerkNo) " +
                            " select ID,DeviceNo,DateTime,(25000000000000+DeviceNo*@TotalBarcode3+FID),(2500000000000000+@TotalID1*SubID+DeviceNo*@TotalBarcode3+FID), " +
                            " SID,SubID,Salesman from inserted; " +
                            " set ansi_nulls on;set quoted_identifier on;";
            }
            if (Table == 13)
            {
                // This DROP has no existence check, so when the trigger is absent the batch fails
                // and the method returns 1. DeleteTriggers drops the same name under an IF EXISTS
                // guard.
                sql = " DROP TRIGGER[dbo].[InT_Dorbevik_DorbevikLogs] ";
            }
            if (Table == 14)
            {
                // CREATE VIEW must also start its batch, hence no SET prefix. Casting the 8-byte
                // rowversion to int keeps its low 4 bytes. Rowversion values grow across the
                // database with every insert and update, so a larger LastUpdate marks a later
                // change until those low bits pass int's maximum and turn negative. The view
                // leaves out IDitem and SendFlag.
                sql = " CREATE VIEW [dbo].[DORBEVIK_ViewPlu]  " +
                            " AS    " +
                            " SELECT [ID]" +
                            "    ,[ItemClassCode]" +
                            "    ,[PluNo]" +
                            "    ,[PluUnit]" +
                            "    ,[UnitPrice]" +
                            "    ,[PrintFormat]" +
                            "    ,[PluCost]" +
                            "    ,[BarFormat]" +
                            "    ,[BarFlags]" +
                            "    ,[ItemCode]" +
                            "    ,[IndexBarcode]" +
                            "    ,[Tare]," +
                            "    [ShelfDate]" +
                            "    ,[ShelfDatePrint]" +
                            "    ,[SaleDatePrint]" +
                            "    ,[SaleTimePrint]" +
                            "    ,[OnlyTare]," +
                            "    [TaxNo]," +
                            "    [TaxRate]" +
                            "    ,[PluName]" +
                            "    ,[Text1]" +
                            "    ,[Text2]" +
                            "    ,[Text3]" +
                            "    ,[Text4]" +
                            "    ,[Text5]" +
                            "    ,[Text6]" +
                            "    ,[Text7]" +
                            "    ,[DeleteFlag], " +
                            "    Timestamp, " +
                            "    CAST(Timestamp AS int) AS LastUpdate " +
                            "    FROM [dbo].[DORBEVIK_Item] ";
            }
            if (Table == 15)
            {
                // This is the same change marker as DORBEVIK_ViewPlu, applied to key layouts.
                sql = "CREATE VIEW [dbo].[DORBEVIK_ViewKey]  " +
                            "AS    " +
                            "SELECT [ItemClassCode]" +
                            "    ,[PageNo]" +
                            "    ,[KeyNo]" +
                            "    ,[PluNo], " +
                            "Timestamp, " +
                            "    CAST(Timestamp AS int)  " +
                            "    AS LastUpdate   " +
                            "    FROM [dbo].[DORBEVIK_KeyAssignment] ";
            }
            if (Table == 16)
            {
                // With ANSI_PADDING ON at creation time, the varchar columns keep trailing spaces
                // as stored. The setting is switched off again at the end of the batch, so it does
                // not carry over to later statements on this connection. The table has no primary
                // key and no foreign key.
                sql = "SET ANSI_NULLS ON " +
                            "SET QUOTED_IDENTIFIER ON " +
                            "SET ANSI_PADDING ON " +
                            "CREATE TABLE[dbo].[DORBEVIK_PriceLog]( " +
                            " [ID][int] IDENTITY(1, 1) NOT NULL, " +
                            "    [PluNo] [int] NOT NULL, " +
                            "    [IndexBarcode] [varchar](50) NULL, " +
                            "    [PluName][nvarchar](100) NULL, " +
                            " [LastPrice][int] NOT NULL, " +
                            "    [NewPrice] [int] NOT NULL, " +
                            "    [DateTime] [datetime]NOT NULL, " +
                            "    [User] [nvarchar](100) NULL) ON[PRIMARY] " +
                            "    SET ANSI_PADDING OFF ";
                // User is a reserved word, so it stays bracketed. The default fills 'Admin' only
                // when an insert omits the column; an explicit NULL is still stored as NULL.
                sql += "ALTER TABLE [dbo].[DORBEVIK_PriceLog] ADD  CONSTRAINT [DF_DORBEVIK_PriceLog_User]  DEFAULT ('Admin') FOR [User] ";
            }

            // Any exception, including a failed connection, SQL errors from the batch, or the
            // empty command text described above, is caught below.
            try
            {

                // Each call gets its own connection object. The using blocks dispose of it even
                // when Open or ExecuteNonQuery throws, and the return inside the block still
                // disposes of it.
                using (SqlConnection dataCon = new SqlConnection(ConnectonString))
                {
                    using (SqlCommand com = new SqlCommand(sql, dataCon))
                    {
                        dataCon.Open();
                        // The whole string runs as one batch, and SqlClient raises a SqlException
                        // when a statement fails. No transaction is opened here, so this code does
                        // not undo statements in the batch that ran before the failure.
                        com.ExecuteNonQuery();
                        dataCon.Close();
                        return (int)Messages.Done;
                    }
                }
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("CreateTables", "", ex.Message);
                // Every kind of failure maps to CannotAccessSQL (1), including an object that
                // already exists, a missing referenced table or an out-of-range Table value. Only
                // ex.Message is logged, and the second log argument is always empty.
                return (int)Messages.CannotAccessSQL;
            }
        }

        /// <summary>
        /// Drops the three triggers that CreateTables makes (10 to 12) plus
        /// InT_Dorbevik_DorbevikLogs. Each drop runs as its own batch and is skipped when the
        /// trigger is absent, so calling this twice still returns 0. If one batch throws, the later
        /// ones do not run, while drops already done stay in effect. The result is 0 or 1.
        /// </summary>
        public int DeleteTriggers()
        {
            // OBJECT_ID returns NULL for a name that does not exist. The EXISTS test is then false
            // and the DROP is not executed.
            string sql01 = "IF  EXISTS (SELECT * FROM sys.triggers WHERE object_id = OBJECT_ID(N'[dbo].[InT_Dorbevik_detailU2]')) DROP TRIGGER[dbo].[InT_Dorbevik_detailU2] ";
            string sql02 = "IF  EXISTS (SELECT * FROM sys.triggers WHERE object_id = OBJECT_ID(N'[dbo].[InT_Dorbevik_detailU3]')) DROP TRIGGER[dbo].[InT_Dorbevik_detailU3] ";
            string sql03 = "IF  EXISTS (SELECT * FROM sys.triggers WHERE object_id = OBJECT_ID(N'[dbo].[InT_Dorbevik_DorbevikLogs]')) DROP TRIGGER[dbo].[InT_Dorbevik_DorbevikLogs] ";
            string sql04 = "IF  EXISTS (SELECT * FROM sys.triggers WHERE object_id = OBJECT_ID(N'[dbo].[InT_Dorbevik_total]')) DROP TRIGGER[dbo].[InT_Dorbevik_total] ";

            try
            {

                // One connection object serves all four commands. It is closed after each command
                // and reopened before the next, which SqlConnection permits.
                using (SqlConnection dataCon = new SqlConnection(ConnectonString))
                {
                    using (SqlCommand com01 = new SqlCommand(sql01, dataCon))
                    {
                        // The connection is opened here because the previous block closed it.
                        // Without this Open, ExecuteNonQuery would throw on a closed connection.
                        dataCon.Open();
                        com01.ExecuteNonQuery();
                        dataCon.Close();
                    }
                    using (SqlCommand com02 = new SqlCommand(sql02, dataCon))
                    {
                        dataCon.Open();
                        com02.ExecuteNonQuery();
                        dataCon.Close();
                    }
                    using (SqlCommand com03 = new SqlCommand(sql03, dataCon))
                    {
                        dataCon.Open();
                        com03.ExecuteNonQuery();
                        dataCon.Close();
                    }
                    using (SqlCommand com04 = new SqlCommand(sql04, dataCon))
                    {
                        dataCon.Open();
                        com04.ExecuteNonQuery();
                        dataCon.Close();
                    }
                }
                // Reached only after all four batches completed without an exception.
                return (int)Messages.Done;
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("DeleteTriggers", "", ex.Message);
                return (int)Messages.CannotAccessSQL;
            }
        }

        /// <summary>
        /// Creates an empty database on the server that ConnectonString reaches. The login behind
        /// that string needs permission to create databases. A null DatabaseName throws on Replace
        /// inside the try block, so the method returns 1 rather than throwing.
        /// </summary>
        public int CreateDataBase(string DatabaseName)
        {
            try
            {
                // Doubling each ] keeps the name inside one bracketed identifier. For example,
                // sales]x becomes [sales]]x], which creates a database named sales]x.
                string sql = "create database [" + DatabaseName.Replace("]", "]]") + "] ;";

                using (SqlConnection dataCon = new SqlConnection(ConnectonString))
                {
                    using (SqlCommand com = new SqlCommand(sql, dataCon))
                    {
                        dataCon.Open();
                        com.ExecuteNonQuery();
                        dataCon.Close();
                        return (int)Messages.Done;
                    }
                }
            }
            catch (Exception ex)
            {
                // The log entry is labeled "CreateTables", so a failure here shows up in the error
                // log under that name.
                CreateErrorLog.InsertErrorLog("CreateTables", "", ex.Message);
                return (int)Messages.CannotAccessSQL;
            }
        }
    }

    /// <summary>
    /// Holds the three columns of a DORBEVIK_Store row as strings. StoreCode matches that table's
    /// varchar key, so the seeded store appears here as "0".
    /// </summary>
    public class StoreDetail
    {
        public StoreDetail() { }

        public string StoreCode { get; set; }
        public string StoreName { get; set; }
        public string Descriptions { get; set; }
    }

    /// <summary>
    /// Integer result codes returned by the methods above after casting to int. The methods in this
    /// file return only Done (0) and CannotAccessSQL (1).
    /// </summary>
    enum Messages
    {
        Done = 0,
        CannotAccessSQL = 1,
        DataInTabelisNotCorrect = 2,
        DuplicateLogReceived = 3,
        CannotaddKey = 4
    }
}
