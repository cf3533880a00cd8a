-- MIDDATA, the mirror the ERP copies into (PostgreSQL standing in for SQL Server).
CREATE TABLE MIS_Article (
  款号 VARCHAR(50), 款式名称 VARCHAR(100), 单位 VARCHAR(20), 颜色 VARCHAR(50), 尺码 VARCHAR(50),
  条码 VARCHAR(50) PRIMARY KEY, 登记日期 VARCHAR(30), CorpID INT
);
CREATE TABLE STK_Case (
  箱贴条码 VARCHAR(50), 日期 VARCHAR(30), 品类条码 VARCHAR(50), 款号 VARCHAR(50), 款式名称 VARCHAR(100),
  颜色 VARCHAR(50), 尺码 VARCHAR(50), 数量 NUMERIC(14,2), 单位 VARCHAR(20), CorpID INT, 备注 VARCHAR(200),
  PRIMARY KEY (箱贴条码, 品类条码)
);
