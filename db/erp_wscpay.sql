-- 004's mini-shop payments (wscapi.ashx, posapi.ashx): shop orders (wsorder) and top-ups (busamountadj) paid by
-- WeChat Pay v2 or Allinpay, the stores' merchants (wscpay, read by WxPayConfig/VspPayConfig) and rebate withdrawals.

-- a store's payment channel (passway 1 Allinpay, else WeChat Pay) and merchant: appid, mchid (Allinpay's cusid), key,
-- the mini-program's appid for Allinpay (sub_appid), the WeChat merchant certificate (PKCS#12, base64) and its password
CREATE TABLE IF NOT EXISTS wscpay (
  storeid INT PRIMARY KEY, cid INT NOT NULL, passway VARCHAR(2) NOT NULL, appid VARCHAR(64), mchid VARCHAR(32),
  paykey VARCHAR(64), sub_appid VARCHAR(64), cert TEXT, certpwd VARCHAR(64)
);
CREATE TABLE IF NOT EXISTS wsorder (id INT PRIMARY KEY, cid INT NOT NULL, vipid INT, status INT, masterid VARCHAR(50));
-- status 0 awaiting payment, 1 paid; noticed: the store's staff were told of the payment
ALTER TABLE wsorder ADD COLUMN IF NOT EXISTS storeid INT, ADD COLUMN IF NOT EXISTS famount DECIMAL(14,2),
  ADD COLUMN IF NOT EXISTS payamount DECIMAL(14,2), ADD COLUMN IF NOT EXISTS transaction_id VARCHAR(64),
  ADD COLUMN IF NOT EXISTS paytime DATETIME, ADD COLUMN IF NOT EXISTS selfcode VARCHAR(10),
  ADD COLUMN IF NOT EXISTS createtime DATETIME, ADD COLUMN IF NOT EXISTS noticed INT;
CREATE TABLE IF NOT EXISTS wsorderdt (orderid INT NOT NULL, styleid INT NOT NULL, qty INT NOT NULL, price DECIMAL(14,2));
-- top-ups: submiter 1 once paid
CREATE TABLE IF NOT EXISTS busamountadj (id INT PRIMARY KEY, cid INT NOT NULL, vipid INT, submiter INT, masterid VARCHAR(50));
ALTER TABLE busamountadj ADD COLUMN IF NOT EXISTS storeid INT, ADD COLUMN IF NOT EXISTS famount DECIMAL(14,2),
  ADD COLUMN IF NOT EXISTS payamount DECIMAL(14,2), ADD COLUMN IF NOT EXISTS transaction_id VARCHAR(64),
  ADD COLUMN IF NOT EXISTS paytime DATETIME, ADD COLUMN IF NOT EXISTS createtime DATETIME;
ALTER TABLE defvip ADD COLUMN IF NOT EXISTS applet_openid VARCHAR(64), ADD COLUMN IF NOT EXISTS unionid VARCHAR(64),
  ADD COLUMN IF NOT EXISTS mdin DECIMAL(14,2) DEFAULT 0, ADD COLUMN IF NOT EXISTS mdout DECIMAL(14,2) DEFAULT 0;
ALTER TABLE defemp ADD COLUMN IF NOT EXISTS storeid INT;
-- rebates paid out to the member's WeChat balance
CREATE TABLE IF NOT EXISTS wsctransfer (
  id INT AUTO_INCREMENT PRIMARY KEY, cid INT, vipid INT, amount DECIMAL(14,2), masterid VARCHAR(64), payment_no VARCHAR(64), paytime VARCHAR(20)
);

DELIMITER //

CREATE OR REPLACE PROCEDURE wsc_payconfig(p_storeid INT)
BEGIN
  SELECT appid, mchid, paykey, sub_appid, cert, certpwd FROM wscpay WHERE storeid = p_storeid;
END //

CREATE OR REPLACE PROCEDURE wsc_EPay_types(p_xml MEDIUMTEXT)
BEGIN
  SELECT storeid, passway FROM wscpay WHERE cid = xmlval(p_xml, '/*/cid');
END //

-- a shop order of the goods (repeated <goods><styleid/><qty/></goods>) at their prices; nothing to pay is paid at once
CREATE OR REPLACE PROCEDURE wsc_orderAdd(p_xml MEDIUMTEXT)
BEGIN
  DECLARE v_cid INT DEFAULT xmlval(p_xml, '/*/cid');
  DECLARE n INT DEFAULT ExtractValue(p_xml, 'count(/*/goods)');
  DECLARE i INT DEFAULT 1;
  DECLARE v_id INT;
  DECLARE v_amount DECIMAL(14,2);
  IF n = 0 THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '订单没有商品'; END IF;
  SELECT IFNULL(MAX(id), 0) + 1 INTO v_id FROM wsorder;
  WHILE i <= n DO
    INSERT INTO wsorderdt (orderid, styleid, qty, price)
      SELECT v_id, id, xmlval(p_xml, CONCAT('/*/goods[', i, ']/qty')), dprice FROM defstyle
       WHERE cid = v_cid AND id = xmlval(p_xml, CONCAT('/*/goods[', i, ']/styleid'));
    IF ROW_COUNT() = 0 THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '商品不存在'; END IF;
    SET i = i + 1;
  END WHILE;
  SELECT SUM(qty * price) INTO v_amount FROM wsorderdt WHERE orderid = v_id;
  INSERT INTO wsorder (id, cid, vipid, storeid, status, masterid, famount, selfcode, createtime)
  VALUES (v_id, v_cid, xmlval(p_xml, '/*/vipid'), xmlval(p_xml, '/*/storeid'), IF(v_amount = 0, 1, 0),
          CONCAT('WS', DATE_FORMAT(NOW(), '%Y%m%d'), LPAD(v_id, 6, '0')), v_amount, LPAD(v_id MOD 1000000, 6, '0'), NOW());
  SELECT id, masterid, famount, ROUND(famount * 100) total_fee, DATE_FORMAT(createtime, '%Y%m%d%H%i%s') time_start,
         DATE_FORMAT(createtime + INTERVAL 2 HOUR, '%Y%m%d%H%i%s') time_expire FROM wsorder WHERE id = v_id;
END //

-- an order the platform placed for the member (order_no), to pay at its own store
CREATE OR REPLACE PROCEDURE wsc_immediatePay(p_xml MEDIUMTEXT)
BEGIN
  DECLARE v_status INT;
  SELECT MAX(status) INTO v_status FROM wsorder WHERE cid = xmlval(p_xml, '/*/cid') AND masterid = xmlval(p_xml, '/*/order_no');
  IF v_status IS NULL THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '订单不存在'; END IF;
  IF v_status <> 0 THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '订单已支付'; END IF;
  SELECT id, masterid, famount, ROUND(famount * 100) total_fee, DATE_FORMAT(NOW(), '%Y%m%d%H%i%s') time_start,
         DATE_FORMAT(NOW() + INTERVAL 2 HOUR, '%Y%m%d%H%i%s') time_expire, storeid
    FROM wsorder WHERE cid = xmlval(p_xml, '/*/cid') AND masterid = xmlval(p_xml, '/*/order_no');
END //

CREATE OR REPLACE PROCEDURE wsc_orderQueryZero(p_xml MEDIUMTEXT)
BEGIN
  SELECT IFNULL(v.unionid, '') unionid, o.id ID, o.selfcode, o.createtime FROM wsorder o LEFT JOIN defvip v ON v.id = o.vipid
   WHERE o.cid = xmlval(p_xml, '/*/cid') AND o.masterid = xmlval(p_xml, '/*/order_no') AND o.famount = 0;
END //

-- the order after a query: an amount above 0 records its payment (once)
CREATE OR REPLACE PROCEDURE wsc_orderQuery(p_xml MEDIUMTEXT, p_amount DECIMAL(14,2), p_txid VARCHAR(64), p_time VARCHAR(20))
BEGIN
  DECLARE v_cid INT DEFAULT xmlval(p_xml, '/*/cid');
  DECLARE v_no VARCHAR(50) DEFAULT xmlval(p_xml, '/*/order_no');
  IF NOT EXISTS (SELECT 1 FROM wsorder WHERE cid = v_cid AND masterid = v_no) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '订单不存在';
  END IF;
  IF p_amount > 0 THEN
    UPDATE wsorder SET status = 1, payamount = p_amount, transaction_id = p_txid, paytime = STR_TO_DATE(p_time, '%Y%m%d%H%i%s')
     WHERE cid = v_cid AND masterid = v_no AND status = 0;
  END IF;
  SELECT IFNULL(v.unionid, '') unionid, o.id ID, o.selfcode, o.createtime FROM wsorder o LEFT JOIN defvip v ON v.id = o.vipid
   WHERE o.cid = v_cid AND o.masterid = v_no;
END //

-- the store's staff to tell of a paid order, once
CREATE OR REPLACE PROCEDURE wsc_order_task(p_orderid INT)
BEGIN
  SELECT e.agentid AGENTID, e.qyopenid QYOPENID, CONCAT('新订单', o.masterid, '已支付', o.payamount, '元') REMARK
    FROM wsorder o JOIN defemp e ON e.cid = o.cid AND e.storeid = o.storeid WHERE o.id = p_orderid AND o.status = 1 AND o.noticed IS NULL;
  UPDATE wsorder SET noticed = 1 WHERE id = p_orderid AND status = 1;
END //

-- a top-up of amount yuan (attach CZ)
CREATE OR REPLACE PROCEDURE wsc_wxpay(p_xml MEDIUMTEXT)
BEGIN
  DECLARE v_id INT;
  DECLARE v_amount DECIMAL(14,2) DEFAULT xmlval(p_xml, '/*/amount');
  IF NOT v_amount > 0 THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '充值金额无效'; END IF;
  SELECT IFNULL(MAX(id), 0) + 1 INTO v_id FROM busamountadj;
  INSERT INTO busamountadj (id, cid, vipid, submiter, masterid, storeid, famount, createtime)
  VALUES (v_id, xmlval(p_xml, '/*/cid'), xmlval(p_xml, '/*/vipid'), 0, CONCAT('CZ', DATE_FORMAT(NOW(), '%Y%m%d'), LPAD(v_id, 6, '0')),
          xmlval(p_xml, '/*/storeid'), v_amount, NOW());
  SELECT id, masterid, famount, ROUND(famount * 100) total_fee, DATE_FORMAT(createtime, '%Y%m%d%H%i%s') time_start,
         DATE_FORMAT(createtime + INTERVAL 2 HOUR, '%Y%m%d%H%i%s') time_expire, 'CZ' attach FROM busamountadj WHERE id = v_id;
END //

CREATE OR REPLACE PROCEDURE wsc_wxpayQueryZero(p_xml MEDIUMTEXT)
BEGIN
  SELECT IFNULL(v.unionid, '') unionid, a.id ID, '' selfcode, a.createtime FROM busamountadj a LEFT JOIN defvip v ON v.id = a.vipid
   WHERE a.cid = xmlval(p_xml, '/*/cid') AND a.masterid = xmlval(p_xml, '/*/order_no') AND a.famount = 0;
END //

CREATE OR REPLACE PROCEDURE wsc_wxpayQuery(p_xml MEDIUMTEXT, p_amount DECIMAL(14,2), p_txid VARCHAR(64), p_time VARCHAR(20))
BEGIN
  DECLARE v_cid INT DEFAULT xmlval(p_xml, '/*/cid');
  DECLARE v_no VARCHAR(50) DEFAULT xmlval(p_xml, '/*/order_no');
  IF NOT EXISTS (SELECT 1 FROM busamountadj WHERE cid = v_cid AND masterid = v_no) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '订单不存在';
  END IF;
  IF p_amount > 0 THEN
    UPDATE busamountadj SET submiter = 1, payamount = p_amount, transaction_id = p_txid, paytime = STR_TO_DATE(p_time, '%Y%m%d%H%i%s')
     WHERE cid = v_cid AND masterid = v_no AND submiter = 0;
  END IF;
  SELECT IFNULL(v.unionid, '') unionid, a.id ID, '' selfcode, a.createtime FROM busamountadj a LEFT JOIN defvip v ON v.id = a.vipid
   WHERE a.cid = v_cid AND a.masterid = v_no;
END //

-- a rebate paid out: amount (fen) leaves the member's rebate balance (mdin - mdout, yuan)
CREATE OR REPLACE PROCEDURE wsc_wxtransfer(p_xml MEDIUMTEXT)
BEGIN
  DECLARE v_amount DECIMAL(14,2) DEFAULT xmlval(p_xml, '/*/amount') / 100;
  INSERT INTO wsctransfer (cid, vipid, amount, masterid, payment_no, paytime)
  VALUES (xmlval(p_xml, '/*/cid'), xmlval(p_xml, '/*/vipid'), v_amount, xmlval(p_xml, '/*/masterid'), xmlval(p_xml, '/*/orderid'),
          xmlval(p_xml, '/*/time'));
  UPDATE defvip SET mdout = IFNULL(mdout, 0) + v_amount WHERE id = xmlval(p_xml, '/*/vipid');
END //

DELIMITER ;

-- sample company 2 (ccode 160102): store 201 on WeChat Pay, 202 on Allinpay, 203 without a channel; its staff at 201;
-- member 201 with a rebate balance of 40.00; a shirt and a free gift. The merchants are those of the stand-ins.
INSERT IGNORE INTO syscompany (id, companycode, companyname) VALUES (2, '160102', '示例商城');
INSERT IGNORE INTO wsc_app (appid, cid, secret, cliend_id) VALUES ('wxsample0002', 2, 'sample-secret-2', 'client-2');
INSERT IGNORE INTO sysparm (cid, parmcode, parmvalue) VALUES (2, '4810', 'http://127.0.0.1:18301/crm.example');
INSERT IGNORE INTO defstore (cid, id, name) VALUES (2, 201, '微信支付店'), (2, 202, '通联支付店'), (2, 203, '未开通支付店');
INSERT IGNORE INTO wscpay (storeid, cid, passway, appid, mchid, paykey, sub_appid, cert, certpwd) VALUES
  (201, 2, '0', 'wxsample0002', '1900000101', 'wxpaysamplekey0123456789abcdef01', NULL,
   'MIIGAQIBAzCCBccGCSqGSIb3DQEHAaCCBbgEggW0MIIFsDCCAq8GCSqGSIb3DQEHBqCCAqAwggKcAgEAMIIClQYJKoZIhvcNAQcBMBwGCiqGSIb3DQEMAQYwDgQICvH0w5/m5OsCAggAgIICaDg+buMrW12JwyfjT4u2iRrgnpqU463L2CfheB7AxRP4Y05PmFdy+rcw9yLnupC5atlMnXYNiFxcG0TUOK8+4x2aFwTisGecKWuaB/nVqo1A/qbIhH90nq2pHWqobqtsRe9BmxoAYenYxTPA5ijQW8rI34IP+aIOdFHb1/axiGde7OXgLFmlP9aV4SZavMmnqFsDm3jTy78eL1PuNBsIjmbSuc4SHnBXuZS3y0HjeBhzkrbUDgFwuYQG/C7golBsIruUvA1XY1Z053r0/mgmOAxJP+IO31QR9+ogeEEBmPPH6dZ+J7sjdifkEsM60kefHDtvJIdVu5iJ0IORf8NfP6OgxbvcYHy4EPvFzAu0rFT12Fi9J6VcP8spv2goQQdf0PjG4tOGhjPdfXaAolcKMZuuU2EWcgMJYUbvurikFJrIYKT72g239AWBqqZ0EJvzPwIK5mUQyxnpcnfVXO9kPYBs55wSoNimhq2BkyQskkUlmGIueVtFlO19dDQviz4QMC1ab0rnUb1oyr7Uqqg79d3V2+l9pJv6G//6ijnseeuecxaAz7XxFYWrq8/GBPs8uYnoEYNUgZ4NIZeCrGWD+Nh7NbsIv6l9YJMx89YsSL3saDKU29U/m+uRVmp3spW+TCWmj9NAvrv6jjbqzOoI7hrZ8e0jtSdy76mH0nCuTpVFg0V0h5HNZnwl6LQ3g94938v/CiKCyhmTKcOUkYvReyhYkZ1XHf3QXye7BwPxFgrPnwfv1tGoXohoPsRCZd3nr7QjZxt6+apYd0J8Mb0Rdgv4WaJlT8EKZmfBn5a4IHj4LcZCOPR+63UwggL5BgkqhkiG9w0BBwGgggLqBIIC5jCCAuIwggLeBgsqhkiG9w0BDAoBAqCCAqYwggKiMBwGCiqGSIb3DQEMAQMwDgQIMvP0/9YHjfcCAggABIICgCd8btYPWtAH+GnGhsmfwugORVRmfuRnXtA6c1WdsLSZfO95Go62KIPgVnSKj////2xmtusHHwoLALVQqV1aXRcDuXE9Re/gi992/QVUxw6LQ9ZavFWPLeyEOec5kwpp9Q35dqg2y8i5GzdRd3GD4g/NJcckpC5CUOJFAIkNedjF4Oju8O/nIRc30v/VgW2ye2kvJR/TCP9p59fmZntt3n9Jx9pt+hqEGAqxxCZQJ02MGzU7hOIMVgLYo0AUp0QwlZnoLmN8cdBDZr4+BlWnRypqxVVFZyOVNSsMo1Ph7GOZ6DqNogLVLeAsYpElxAdVQJ0Ff2Bv+34qrg0G3/N148iWlFpJWDc/NQyb2EL8Sug3m0Uv89Y1lDOhjVwxuwITh9DrtmVu+HIq6W0bs131XeeBu5hDlZsF2Nvh9/8jjpC8nnXzuT3tDJSzROnYd8uMzAHYd4om4nr+ByfaGC8mrhzj961uv0h/yeJQa8QrGrTFsvUgHZVp8gWjBxl7sBcZZggymzJ7lVQTbm0Rc+YqNLkgy2xEk8QwX7LyAAHMM5u8z/ztf5pkK8dSImCkSMpzuCQUUmIfpK8ELVBdf0dMd3I5WnjhB0RjmTj23RbB0KRGfRunfKqbPZeQsaBYl5v2wN+DGLHEm+lB3nbn9IWyULQIB/a+W8jrULoP9IOl0xBauEqG75f3ibayWzKOo6/QZ6KZ7k/UCgukol+tyhGwrW90fOd2SvVnaCyhUJNJfMS3Efy10tvyPxCo9SSj2l/tDBI6VhUjemr9LN8qsqr9RHqtzWqcH0EdncIE3C/Qx0EHQJ/ItmN+dEMPCo28PyOEv7WRgmt93cGZAjB+2BHpzF4xJTAjBgkqhkiG9w0BCRUxFgQU65illP/2E6d0S+3y8EMiq4fhcTwwMTAhMAkGBSsOAwIaBQAEFC21N/ug9HC+qyF7rfa61Vtvt7UEBAhpA664Da81HQICCAA=', '1900000101'),
  (202, 2, '1', '00000051', '990581007426001', 'vspsamplekey01', 'wxsample0002', NULL, NULL);
INSERT IGNORE INTO defemp (id, cid, mobil, empname, qyopenid, agentid, storeid) VALUES (201, 2, '13800000201', '王店长', 'qy_wang', 1000002, 201);
INSERT IGNORE INTO defvip (id, cid, vipno, vipname, mobil, applet_openid, unionid, mdin, mdout) VALUES
  (201, 2, 'V000201', '赵会员', '13800000202', 'o_pay_201', 'u_pay_201', 50, 10);
INSERT IGNORE INTO defstyle (id, cid, style, wsname, dprice) VALUES (201, 2, 'S2601', '棉衬衫', 199), (202, 2, 'G2601', '赠品袜', 0);
