-- Scale rows for the three seeded simulated scales, for trying the program (see README).
-- Run on the SQL Server stand-in's database file after the program's first start created the schema.
INSERT INTO DORBEVIK_Scale (ScaleID, Port, Mac, Category, DeviceName, StoreName, ScaleIP, AutoGetInvoice)
VALUES (2, 5002, '', 'LSG', 'ترازو ۲', 'فروشگاه', '127.0.0.2', 1),
       (3, 5003, 'LS6-3', 'LS6', 'ترازو ۳', 'فروشگاه', '127.0.0.3', 1),
       (4, 5004, 'PLUS-4', 'PLUS', 'ترازو ۴', 'فروشگاه', '127.0.0.4', 1);
