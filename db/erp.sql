-- The ERP database (MariaDB standing in for Oracle): schema, functions and the sample rows a try needs.
-- Loaded in MariaDB's own mode; the programs' sessions run with sql_mode ORACLE.

-- Oracle's to_date(text, format) for the formats the code uses (SYYYY/YYYY, MM, DD, HH24, MI, SS).
CREATE FUNCTION to_date(s VARCHAR(64), f VARCHAR(64)) RETURNS DATETIME DETERMINISTIC
  RETURN STR_TO_DATE(s, REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(UPPER(f),
    'SYYYY', '%Y'), 'YYYY', '%Y'), 'HH24', '%H'), 'MI', '%i'), 'MM', '%m'), 'DD', '%d'), 'SS', '%s'));

-- company settings: GetSysVar(code, cid)
CREATE TABLE sysparm (
  cid INT NOT NULL,
  parmcode VARCHAR(20) NOT NULL,
  parmvalue VARCHAR(2000),
  PRIMARY KEY (cid, parmcode)
);

-- articles (style, colour, size) with their barcodes
CREATE TABLE defskuview (
  id INT PRIMARY KEY,
  cid INT NOT NULL,
  style VARCHAR(50), stylename VARCHAR(100), unit VARCHAR(20),
  clrname VARCHAR(50), sizename VARCHAR(50), sku VARCHAR(50),
  createtime DATETIME, modifytime DATETIME
);

-- incoming documents, their packing boxes and the boxes' lines
CREATE TABLE busin (
  id INT PRIMARY KEY, cid INT NOT NULL, provideid INT, status INT, submitdate DATETIME, remark VARCHAR(200)
);
CREATE TABLE busbox (
  id INT PRIMARY KEY, cid INT NOT NULL, masterid VARCHAR(50), outid INT, createtime DATETIME
);
CREATE TABLE busboxdt (
  id INT PRIMARY KEY, masterid INT NOT NULL, skuid INT NOT NULL, qtyout DECIMAL(14,2)
);

INSERT INTO defskuview VALUES
  (1, 1, 'S2401', '羊毛大衣', '件', '黑色', 'M', '6901000000011', NOW() - INTERVAL 30 DAY, NOW()),
  (2, 1, 'S2401', '羊毛大衣', '件', '黑色', 'L', '6901000000028', NOW() - INTERVAL 30 DAY, NOW()),
  (3, 1, 'S2402', '针织衫', '件', '米白', 'S', '6901000000035', NOW() - INTERVAL 9 DAY, NOW()),
  (4, 1, 'S2300', '旧款衬衫', '件', '蓝色', 'M', '6901000000042', NOW() - INTERVAL 400 DAY, NOW() - INTERVAL 300 DAY),
  (5, 2, 'X0001', '他司商品', '件', '红色', 'M', '6902000000010', NOW(), NOW());
INSERT INTO busin VALUES
  (1, 1, 629, 2, NOW(), '秋季到货'),
  (2, 1, 700, 2, NOW(), '其他供应商'),
  (3, 1, 629, 1, NOW(), '未审核');
INSERT INTO busbox VALUES
  (1, 1, 'BOX0001', 1, NOW()),
  (2, 1, 'BOX0002', 2, NOW()),
  (3, 1, 'BOX0003', 3, NOW());
INSERT INTO busboxdt VALUES
  (1, 1, 1, 10), (2, 1, 2, 5), (3, 2, 3, 7), (4, 3, 1, 1);
