-- 配货（Tool、IDHelper）用到的表、视图和存储过程，只含它们读写的列（SQL Server）
CREATE TABLE KS2_Customer (KSCustomer_ID varchar(50), Customer_ID varchar(50))
CREATE TABLE KS2_RetailOrder (RetailOrderID varchar(50), KSCustomer_ID varchar(50), OperatorStatusID int, RetailOrderDate datetime)
CREATE TABLE KS2_RetailOrderGoods (RetailOrderID varchar(50), Goods_No varchar(50), ColorID varchar(20), Long varchar(20), Size varchar(20)
    , Quantity int, DiscountPrice decimal(18,2), Discount decimal(18,2))
CREATE TABLE Delivery (RetailOrderID varchar(50), SortingID varchar(50))
CREATE TABLE Sorting (SortingID varchar(50), Sorting_Date datetime, RetailOrderID varchar(50), Warehouse_No varchar(20), Customer_ID varchar(50)
    , Type varchar(20), Input_Date datetime, Operator varchar(50), Posted bit, PostUser varchar(50), PostedDate datetime, PostedTime datetime, Remark varchar(200))
CREATE TABLE SortingGoods (SortingID varchar(50), SortingGoodsID varchar(60), Goods_No varchar(50), UnitPrice decimal(18,2), Discount decimal(18,2), Quantity int)
CREATE TABLE SortingDetail (SortingGoodsID varchar(60), ColorID varchar(20), Long varchar(20)
    , S1 int, S2 int, S3 int, S4 int, S5 int, S6 int, S7 int, S8 int, S9 int, S10 int)
CREATE TABLE CheckDetail (S1 int, S2 int, S3 int, S4 int, S5 int, S6 int, S7 int, S8 int, S9 int, S10 int)
-- 商品的尺码组，尺码组的每个尺码对应一个尺码列（S1..Sn）
CREATE TABLE Goods (Goods_No varchar(50), SizeGroup varchar(20))
CREATE TABLE SizeGroup (SizeGroup varchar(20), Size varchar(20), FieldName varchar(10))
GO
CREATE VIEW vGoodsSize AS
SELECT A.Goods_No, B.Size, B.FieldName FROM Goods A INNER JOIN SizeGroup B ON A.SizeGroup = B.SizeGroup
GO
-- 尺码列数量：配货明细中的 S1..Sn 列数
CREATE PROCEDURE P_GetMaxSizeCount @nSizeCount INT OUTPUT
AS
SELECT @nSizeCount = COUNT(1) FROM syscolumns WHERE id = OBJECT_ID('SortingDetail') AND (name LIKE 'S_' OR name LIKE 'S__')
GO
CREATE PROCEDURE p_DropTable @TableName VARCHAR(200)
AS
IF OBJECT_ID(@TableName) IS NOT NULL OR OBJECT_ID('tempdb..' + @TableName) IS NOT NULL
    EXEC('DROP TABLE ' + @TableName)
GO
