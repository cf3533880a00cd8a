-- 004's self-checkout kiosk (webapi.ashx), the WeChat mini-program sign-in (wxapi.ashx) and the OMS calls
-- (omsapi.ashx: RFID door, document lock, push queue). Procedures read the request XML <root><field>..</field></root>.
-- Loaded after erp_wscpay.sql, whose wscpay holds the kiosk stores' Allinpay merchant.

-- the kiosk's sales: vipno the member, fqty the pieces, status 1 once paid and posted (payno the payment's reference)
CREATE TABLE IF NOT EXISTS tmpretail (
  id INT PRIMARY KEY, cid INT NOT NULL, masterid VARCHAR(50) NOT NULL, famount DECIMAL(14,2), storeid INT, createid INT
);
ALTER TABLE tmpretail ADD COLUMN IF NOT EXISTS vipno VARCHAR(50), ADD COLUMN IF NOT EXISTS fqty INT DEFAULT 0,
  ADD COLUMN IF NOT EXISTS status INT DEFAULT 0, ADD COLUMN IF NOT EXISTS payno VARCHAR(64), ADD COLUMN IF NOT EXISTS paytime DATETIME;
-- the gift cards and coupons checked with 运众 for a sale
CREATE TABLE IF NOT EXISTS tmpretailgift (
  retailid INT NOT NULL, no VARCHAR(50) NOT NULL, type VARCHAR(20), amount DECIMAL(14,2), PRIMARY KEY (retailid, no)
);
-- the store's payment channel at the kiosk (通联支付, 通联分账)
CREATE TABLE IF NOT EXISTS defstore (cid INT NOT NULL, id INT NOT NULL, name VARCHAR(60), PRIMARY KEY (id));
ALTER TABLE defstore ADD COLUMN IF NOT EXISTS apospaytype VARCHAR(20);
-- the companies' mini-programs by appid and system (sysid, the sign-in type) and the WeChat users bound to a user
CREATE TABLE IF NOT EXISTS wx_app (appid VARCHAR(64) NOT NULL, sysid VARCHAR(20) NOT NULL, cid INT NOT NULL, secret VARCHAR(128), PRIMARY KEY (appid, sysid));
CREATE TABLE IF NOT EXISTS wx_user (cid INT NOT NULL, openid VARCHAR(64) NOT NULL, userid INT NOT NULL, PRIMARY KEY (cid, openid));
-- the RFID door's reports, the documents the OMS has locked and the push queue of those handed on
CREATE TABLE IF NOT EXISTS rfiddoor (id INT AUTO_INCREMENT PRIMARY KEY, cid INT, door VARCHAR(50), xml MEDIUMTEXT, createtime DATETIME);
CREATE TABLE IF NOT EXISTS omsdoc (
  id INT AUTO_INCREMENT PRIMARY KEY, cid INT NOT NULL, doctype VARCHAR(30) NOT NULL, doccode VARCHAR(64) NOT NULL, locktime DATETIME,
  UNIQUE KEY omsdoc_code (cid, doctype, doccode)
);
CREATE TABLE IF NOT EXISTS omsqueue (id INT AUTO_INCREMENT PRIMARY KEY, docid INT, doctype VARCHAR(30), doccode VARCHAR(64), createtime DATETIME);

DELIMITER //

CREATE OR REPLACE FUNCTION apos_paytype(p_id INT) RETURNS VARCHAR(20)
  RETURN (SELECT s.apospaytype FROM tmpretail r JOIN defstore s ON s.cid = r.cid AND s.id = r.storeid WHERE r.id = p_id) //

-- the 运众 shop of the token's company (sysparm 8801), '' when it has none
CREATE OR REPLACE PROCEDURE apos_yzshop(p_token VARCHAR(64))
BEGIN
  IF NOT EXISTS (SELECT 1 FROM syslogin WHERE token = p_token) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '令牌无效，请重新登录';
  END IF;
  SELECT IFNULL(MAX(p.parmvalue), '') shop FROM syslogin l LEFT JOIN sysparm p ON p.cid = l.cid AND p.parmcode = '8801' WHERE l.token = p_token;
END //

CREATE OR REPLACE PROCEDURE apos_isyz(p_token VARCHAR(64))
BEGIN
  SELECT IF(IFNULL(MAX(p.parmvalue), '') = '', '0', '1') isyz
    FROM syslogin l LEFT JOIN sysparm p ON p.cid = l.cid AND p.parmcode = '8801' WHERE l.token = p_token;
END //

-- the member (card number or mobile, field vipno) of the sale (field id), with the sale's pieces and amount
CREATE OR REPLACE PROCEDURE apos_getvip(p_xml MEDIUMTEXT)
BEGIN
  DECLARE v_id INT DEFAULT xmlval(p_xml, '/*/id');
  DECLARE v_code VARCHAR(50) DEFAULT xmlval(p_xml, '/*/vipno');
  DECLARE v_vipno VARCHAR(50);
  SELECT MAX(v.vipno) INTO v_vipno FROM tmpretail r JOIN defvip v ON v.cid = r.cid AND (v.vipno = v_code OR v.mobil = v_code) WHERE r.id = v_id;
  IF v_vipno IS NULL THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '会员不存在';
  END IF;
  UPDATE tmpretail SET vipno = v_vipno WHERE id = v_id;
  SELECT v.vipno, v.vipname, r.fqty totlecount, r.famount totleamount
    FROM tmpretail r JOIN defvip v ON v.cid = r.cid AND v.vipno = r.vipno WHERE r.id = v_id;
END //

-- the sale can still be paid
CREATE OR REPLACE PROCEDURE TMPRETAIL_CHECK(p_id INT, p_memo VARCHAR(200))
BEGIN
  DECLARE v_status INT;
  SELECT status INTO v_status FROM tmpretail WHERE id = p_id;
  IF v_status IS NULL THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '单据不存在'; END IF;
  IF v_status = 1 THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '单据已结算'; END IF;
END //

CREATE OR REPLACE PROCEDURE apos_addgift(p_id INT, p_no VARCHAR(50), p_type VARCHAR(20), p_amount DECIMAL(14,2))
BEGIN
  REPLACE INTO tmpretailgift (retailid, no, type, amount) VALUES (p_id, p_no, p_type, p_amount);
END //

CREATE OR REPLACE PROCEDURE apos_cleargift(p_id INT)
BEGIN
  DELETE FROM tmpretailgift WHERE retailid = p_id;
END //

-- the sale with its company's 运众 shop, then its gifts
CREATE OR REPLACE PROCEDURE apos_sale(p_id INT)
BEGIN
  SELECT r.masterid, r.famount, r.vipno, IFNULL(p.parmvalue, '') yzshop
    FROM tmpretail r LEFT JOIN sysparm p ON p.cid = r.cid AND p.parmcode = '8801' WHERE r.id = p_id;
  SELECT no, type, amount FROM tmpretailgift WHERE retailid = p_id;
END //

CREATE OR REPLACE PROCEDURE apos_finish(p_id INT, p_payno VARCHAR(64))
BEGIN
  UPDATE tmpretail SET status = 1, payno = p_payno, paytime = NOW() WHERE id = p_id;
END //

-- "cid,ccode,secret" of a mini-program
CREATE OR REPLACE PROCEDURE wx_cid(p_appid VARCHAR(64), p_sysid VARCHAR(20))
BEGIN
  IF NOT EXISTS (SELECT 1 FROM wx_app WHERE appid = p_appid AND sysid = p_sysid) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '小程序未注册';
  END IF;
  SELECT CONCAT(a.cid, ',', c.companycode, ',', a.secret) FROM wx_app a JOIN syscompany c ON c.id = a.cid
   WHERE a.appid = p_appid AND a.sysid = p_sysid;
END //

-- binds the WeChat user to the user regid (when > 0) and answers the bound user's sign-in, no row when unbound
CREATE OR REPLACE PROCEDURE wx_login(p_cid INT, p_openid VARCHAR(64), p_regid INT)
BEGIN
  IF p_regid > 0 AND p_openid <> '' THEN
    REPLACE INTO wx_user (cid, openid, userid) VALUES (p_cid, p_openid, p_regid);
  END IF;
  SELECT u.usercode, u.loginpswd FROM wx_user w JOIN sysuser u ON u.id = w.userid WHERE w.cid = p_cid AND w.openid = p_openid;
END //

-- the RFID door's report <root><ccode/><data>...</data></root>
CREATE OR REPLACE PROCEDURE RFID_Door(p_xml MEDIUMTEXT)
BEGIN
  DECLARE v_cid INT;
  SELECT id INTO v_cid FROM syscompany WHERE companycode = xmlval(p_xml, '/*/ccode');
  IF v_cid IS NULL THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '公司不存在'; END IF;
  INSERT INTO rfiddoor (cid, door, xml, createtime) VALUES (v_cid, xmlval(p_xml, '/*/data/door'), p_xml, NOW());
END //

-- the OMS locks a document <root><data><doc_type/><doc_code/></data><ccode/></root>: its new id, 0 when already locked
CREATE OR REPLACE PROCEDURE API_OMSlock(p_xml MEDIUMTEXT)
BEGIN
  DECLARE v_cid INT;
  DECLARE v_type VARCHAR(30) DEFAULT xmlval(p_xml, '/*/data/doc_type');
  DECLARE v_code VARCHAR(64) DEFAULT xmlval(p_xml, '/*/data/doc_code');
  SELECT id INTO v_cid FROM syscompany WHERE companycode = xmlval(p_xml, '/*/ccode');
  IF v_cid IS NULL THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '公司不存在'; END IF;
  IF v_type = '' OR v_code = '' THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '缺少单据类型或单号'; END IF;
  IF EXISTS (SELECT 1 FROM omsdoc WHERE cid = v_cid AND doctype = v_type AND doccode = v_code) THEN
    SELECT 0 docid;
  ELSE
    INSERT INTO omsdoc (cid, doctype, doccode, locktime) VALUES (v_cid, v_type, v_code, NOW());
    SELECT LAST_INSERT_ID() docid;
  END IF;
END //

CREATE OR REPLACE PROCEDURE OMS_PUSH(p_docid INT, p_doctype VARCHAR(30), p_doccode VARCHAR(64))
BEGIN
  INSERT INTO omsqueue (docid, doctype, doccode, createtime) VALUES (p_docid, p_doctype, p_doccode, NOW());
END //

DELIMITER ;

-- company 1 uses 运众 (shop YZ001); its stores 1 and 2 pay at the kiosk through 通联支付 and 通联分账; company 12
-- (a text code) has its store 1201 on 通联分账 with its own Allinpay merchant and split rule (a store's id is one store)
INSERT IGNORE INTO syscompany (id, companycode, companyname) VALUES (12, 'BJ01', '北京公司');
INSERT IGNORE INTO sysparm (cid, parmcode, parmvalue) VALUES (1, '8801', 'YZ001'), (12, '4271', '990581007426012:20');
INSERT INTO defstore (cid, id, name, apospaytype) VALUES (1, 1, '旗舰店', '通联支付'), (1, 2, '东门店', '通联分账'), (12, 1201, '北京店', '通联分账')
  ON DUPLICATE KEY UPDATE apospaytype = VALUES(apospaytype);
-- kiosk sales, one per store; the kiosk's user (password 123456) and the mini-program's user
INSERT IGNORE INTO wscpay (storeid, cid, passway, appid, mchid, paykey) VALUES
  (1, 1, '1', '00000051', '990581007426001', 'vspsamplekey01'), (2, 1, '1', '00000051', '990581007426001', 'vspsamplekey01'),
  (1201, 12, '1', '00000052', '990581007426012', 'vspsamplekey12');
INSERT IGNORE INTO tmpretail (id, cid, masterid, famount, storeid, createid, fqty) VALUES
  (11, 1, 'ZS20260011', 120.00, 1, 12, 2), (12, 1, 'ZS20260012', 60.00, 2, 12, 1), (13, 12, 'ZS20260013', 30.00, 1201, 12, 1);
INSERT IGNORE INTO sysuser (id, cid, usercode, username, loginpswd, storeid, buyerid) VALUES
  (12, 1, 'kiosk1', '自助收银1', '802ADDB5511E8B4F', 1, 1), (13, 1, 'wx1', '小程序用户', '802ADDB5511E8B4F', 1, 1);
INSERT IGNORE INTO wx_app (appid, sysid, cid, secret) VALUES ('wxmini0012', 'WXAPP', 1, 'mini-secret-12');
INSERT IGNORE INTO omsdoc (cid, doctype, doccode, locktime) VALUES (1, 'oms', 'OMS0000', NOW());
