-- 002_DYGroupBuyApi: stores and their Douyin POI id, the group-buy voucher redemptions (Kuaishou card),
-- the Douyin order sync, account ids (sysparm 5102) and the operation log the framework's Logger writes.
DROP PROCEDURE IF EXISTS KSVerifyRecord_add;
DROP PROCEDURE IF EXISTS dyVerifyRecord_update;
DROP PROCEDURE IF EXISTS dyordersAdd;
DROP TABLE IF EXISTS dyverifyrecord;
DROP TABLE IF EXISTS dyorders;

-- stores; DYPOIID is the store's id on the group-buy platform ("店仓维护")
CREATE TABLE IF NOT EXISTS defstore (
  cid INT NOT NULL,
  id INT NOT NULL,
  name VARCHAR(60),
  PRIMARY KEY (id)
);
ALTER TABLE defstore ADD COLUMN IF NOT EXISTS DYPOIID VARCHAR(40);
INSERT INTO defstore (cid, id, name, DYPOIID) VALUES (1, 1, '旗舰店', 'POI7001'), (1, 2, '东门店', NULL)
  ON DUPLICATE KEY UPDATE DYPOIID = VALUES(DYPOIID);

-- operation log (FormBase.Logger)
CREATE TABLE IF NOT EXISTS sysoplog (
  id BIGINT AUTO_INCREMENT PRIMARY KEY,
  cid INT NOT NULL,
  logcode INT NOT NULL,
  title VARCHAR(100),
  detail TEXT,
  logtime DATETIME NOT NULL
);

-- Douyin life-service account ids whose orders are synced (GetOrderInfo)
DELETE FROM sysparm WHERE cid = 1 AND parmcode = '5102';
INSERT INTO sysparm (cid, parmcode, parmvalue) VALUES (1, '5102', '7001,7002');

-- one voucher redemption; origin_code is the code as the cashier typed or scanned it (what a
-- reversal looks it up by), platform_code the code the platform reports; statue 0 open, 1 reversed
CREATE TABLE dyverifyrecord (
  id BIGINT AUTO_INCREMENT PRIMARY KEY,
  cid INT NOT NULL,
  platform VARCHAR(10) NOT NULL,
  poi_id VARCHAR(40),
  origin_code VARCHAR(500) NOT NULL,
  platform_code VARCHAR(100),
  certificate_id VARCHAR(100),
  verify_id VARCHAR(100),
  pay_amount DECIMAL(12,2),
  market_price DECIMAL(12,2),
  title VARCHAR(200),
  account_id VARCHAR(100),
  order_id VARCHAR(100),
  sku_id VARCHAR(100),
  original_amount DECIMAL(12,2),
  verify_token VARCHAR(200),
  merchant_ticket_amount DECIMAL(12,2),
  payment_discount_amount DECIMAL(12,2),
  coupon_pay_amount DECIMAL(12,2),
  platform_discount_amount DECIMAL(12,2),
  encrypted_code VARCHAR(500),
  masterid VARCHAR(40),
  statue INT NOT NULL DEFAULT 0,
  verify_time DATETIME NOT NULL,
  cancel_time DATETIME,
  KEY (cid, origin_code(100), statue)
);

CREATE TABLE dyorders (
  cid INT NOT NULL,
  order_id VARCHAR(64) NOT NULL,
  order_status INT,
  order_type INT,
  sku_id VARCHAR(64),
  third_sku_id VARCHAR(64),
  sku_name VARCHAR(200),
  count INT,
  original_amount DECIMAL(12,2),
  pay_amount DECIMAL(12,2),
  receipt_amount DECIMAL(12,2),
  discount_amount DECIMAL(12,2),
  intention_poi_id VARCHAR(64),
  open_id VARCHAR(100),
  contact_name VARCHAR(60),
  contact_phone VARCHAR(30),
  pay_time DATETIME,
  create_order_time DATETIME,
  update_order_time DATETIME,
  synctime DATETIME NOT NULL,
  PRIMARY KEY (cid, order_id)
);

DELIMITER //
CREATE PROCEDURE KSVerifyRecord_add(p_cid INT, p_poi_id VARCHAR(40), p_docno VARCHAR(500), p_origin_code VARCHAR(100),
  p_certificate_id VARCHAR(100), p_verify_id VARCHAR(100), p_pay_amount DECIMAL(12,2), p_market_price DECIMAL(12,2),
  p_title VARCHAR(200), p_account_id VARCHAR(100), p_order_id VARCHAR(100), p_sku_id VARCHAR(100),
  p_original_amount DECIMAL(12,2), p_verify_token VARCHAR(200), p_merchant_ticket_amount DECIMAL(12,2),
  p_payment_discount_amount DECIMAL(12,2), p_coupon_pay_amount DECIMAL(12,2), p_platform_discount_amount DECIMAL(12,2),
  p_encrypted_code VARCHAR(500), p_masterid VARCHAR(40))
BEGIN
  INSERT INTO dyverifyrecord (cid, platform, poi_id, origin_code, platform_code, certificate_id, verify_id, pay_amount,
    market_price, title, account_id, order_id, sku_id, original_amount, verify_token, merchant_ticket_amount,
    payment_discount_amount, coupon_pay_amount, platform_discount_amount, encrypted_code, masterid, statue, verify_time)
  VALUES (p_cid, 'KS', p_poi_id, p_docno, p_origin_code, p_certificate_id, p_verify_id, p_pay_amount,
    p_market_price, p_title, p_account_id, p_order_id, p_sku_id, p_original_amount, p_verify_token, p_merchant_ticket_amount,
    p_payment_discount_amount, p_coupon_pay_amount, p_platform_discount_amount, p_encrypted_code, p_masterid, 0, NOW());
END //

CREATE PROCEDURE dyVerifyRecord_update(p_cid INT, p_docno VARCHAR(500))
BEGIN
  UPDATE dyverifyrecord SET statue = 1, cancel_time = NOW() WHERE cid = p_cid AND origin_code = p_docno AND statue = 0;
END //

-- p_xml: XmlSerializer text of List<OrderInfoModel>; each order is stored once (a later sync updates it)
CREATE PROCEDURE dyordersAdd(p_cid INT, p_xml LONGTEXT)
BEGIN
  DECLARE n INT DEFAULT ExtractValue(p_xml, 'count(/ArrayOfOrderInfoModel/OrderInfoModel)');
  DECLARE i INT DEFAULT 1;
  DECLARE o VARCHAR(64);
  WHILE i <= n DO
    SET o = CONCAT('/ArrayOfOrderInfoModel/OrderInfoModel[', i, ']/');
    INSERT INTO dyorders (cid, order_id, order_status, order_type, sku_id, third_sku_id, sku_name, count, original_amount,
      pay_amount, receipt_amount, discount_amount, intention_poi_id, open_id, contact_name, contact_phone, pay_time,
      create_order_time, update_order_time, synctime)
    VALUES (p_cid, ExtractValue(p_xml, CONCAT(o, 'order_id')), NULLIF(ExtractValue(p_xml, CONCAT(o, 'order_status')), ''),
      NULLIF(ExtractValue(p_xml, CONCAT(o, 'order_type')), ''), ExtractValue(p_xml, CONCAT(o, 'sku_id')),
      NULLIF(ExtractValue(p_xml, CONCAT(o, 'third_sku_id')), ''), ExtractValue(p_xml, CONCAT(o, 'sku_name')),
      NULLIF(ExtractValue(p_xml, CONCAT(o, 'count')), ''), NULLIF(ExtractValue(p_xml, CONCAT(o, 'original_amount')), '') / 100,
      NULLIF(ExtractValue(p_xml, CONCAT(o, 'pay_amount')), '') / 100, NULLIF(ExtractValue(p_xml, CONCAT(o, 'receipt_amount')), '') / 100,
      NULLIF(ExtractValue(p_xml, CONCAT(o, 'discount_amount')), '') / 100, NULLIF(ExtractValue(p_xml, CONCAT(o, 'intention_poi_id')), ''),
      NULLIF(ExtractValue(p_xml, CONCAT(o, 'open_id')), ''), NULLIF(ExtractValue(p_xml, CONCAT(o, 'contacts/ContactsItem[1]/name')), ''),
      NULLIF(ExtractValue(p_xml, CONCAT(o, 'contacts/ContactsItem[1]/phone')), ''),
      FROM_UNIXTIME(NULLIF(NULLIF(ExtractValue(p_xml, CONCAT(o, 'pay_time')), '0'), '')),
      FROM_UNIXTIME(NULLIF(NULLIF(ExtractValue(p_xml, CONCAT(o, 'create_order_time')), '0'), '')),
      FROM_UNIXTIME(NULLIF(NULLIF(ExtractValue(p_xml, CONCAT(o, 'update_order_time')), '0'), '')), NOW())
    ON DUPLICATE KEY UPDATE order_status = VALUES(order_status), sku_name = VALUES(sku_name), count = VALUES(count),
      original_amount = VALUES(original_amount), pay_amount = VALUES(pay_amount), receipt_amount = VALUES(receipt_amount),
      discount_amount = VALUES(discount_amount), update_order_time = VALUES(update_order_time), synctime = NOW();
    SET i = i + 1;
  END WHILE;
END //
DELIMITER ;
