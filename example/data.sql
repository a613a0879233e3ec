-- 示例数据：两张零售订单
INSERT INTO KS2_Customer (KSCustomer_ID, Customer_ID) VALUES ('K1', 'C001')
INSERT INTO KS2_RetailOrder (RetailOrderID, KSCustomer_ID, OperatorStatusID, RetailOrderDate) VALUES ('R0001', 'K1', 2, '2015-03-01'), ('R0002', 'K1', 3, '2015-03-02')
INSERT INTO Goods (Goods_No, SizeGroup) VALUES ('G1', 'SML'), ('G2', 'SML')
INSERT INTO SizeGroup (SizeGroup, Size, FieldName) VALUES ('SML', 'S', 'S1'), ('SML', 'M', 'S2'), ('SML', 'L', 'S3')
INSERT INTO KS2_RetailOrderGoods (RetailOrderID, Goods_No, ColorID, Long, Size, Quantity, DiscountPrice, Discount) VALUES
    ('R0001', 'G1', '红', '', 'S', 2, 99.5, 0.8), ('R0001', 'G1', '红', '', 'M', 1, 99.5, 0.8), ('R0001', 'G2', '黑', '', 'L', 3, 50, 1)
    , ('R0002', 'G2', '黑', '', 'M', 1, 50, 1)
