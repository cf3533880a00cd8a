-- The clients' data API (API.ashx, appapi.ashx, appleapi.ashx, 004): companies, users, sign-in tokens and the
-- procedures that issue and check them. sysuser.loginpswd holds Func.Encrypt(password).
DROP PROCEDURE IF EXISTS CheckLogin;
DROP PROCEDURE IF EXISTS CheckLogWdg;
DROP PROCEDURE IF EXISTS PosCardChk;
DROP PROCEDURE IF EXISTS CheckToken;
DROP PROCEDURE IF EXISTS login_issue;
DROP PROCEDURE IF EXISTS app_token;
DROP PROCEDURE IF EXISTS defvip_import;
DROP PROCEDURE IF EXISTS YMPrint;

CREATE TABLE IF NOT EXISTS syscompany (
  id INT PRIMARY KEY, companycode VARCHAR(20) NOT NULL, companyname VARCHAR(100)
);
CREATE TABLE IF NOT EXISTS sysuser (
  id INT PRIMARY KEY, cid INT NOT NULL, usercode VARCHAR(50) NOT NULL, username VARCHAR(100), loginpswd VARCHAR(200),
  cardno VARCHAR(50), storeid INT, buyerid INT, isstop INT DEFAULT 0, UNIQUE KEY sysuser_code (cid, usercode)
);
CREATE TABLE IF NOT EXISTS syslogin (
  token VARCHAR(64) PRIMARY KEY, userid INT, cid INT, type VARCHAR(20), ip VARCHAR(64), logintime DATETIME
);
ALTER TABLE syscompany ADD COLUMN IF NOT EXISTS regcode VARCHAR(1000), ADD COLUMN IF NOT EXISTS maccode VARCHAR(50);

-- reports: SysExport runs sqltext (binds :1.. from the client's filters); SysCube runs syscube.sqltext, whose columns
-- syscubefield describes in order (kind V/H/P: a dimension on rows/columns/pages, F: a fact)
CREATE TABLE IF NOT EXISTS sysreport (sheetid VARCHAR(50), resid VARCHAR(50), title VARCHAR(100), sqltext TEXT, PRIMARY KEY (sheetid, resid));
CREATE TABLE IF NOT EXISTS syscube (id INT PRIMARY KEY, name VARCHAR(100), sqltext TEXT);
CREATE TABLE IF NOT EXISTS syscubefield (
  cubeid INT, orderno INT, kind CHAR(1), description VARCHAR(100), function_ VARCHAR(10), valueformat VARCHAR(30), PRIMARY KEY (cubeid, orderno)
);
-- code printing batches (YMPrint)
CREATE TABLE IF NOT EXISTS ymcode (id INT AUTO_INCREMENT PRIMARY KEY, cid INT, sku VARCHAR(50), code VARCHAR(80) UNIQUE, createtime DATETIME);

DELIMITER //

-- A new token for the user (or, with no user, for the company) of a sign-in.
CREATE PROCEDURE login_issue(p_cid INT, p_userid INT, p_type VARCHAR(20), p_ip VARCHAR(64), OUT p_token VARCHAR(64))
BEGIN
  SET p_token = MD5(CONCAT(UUID(), RAND()));
  INSERT INTO syslogin (token, userid, cid, type, ip, logintime) VALUES (p_token, p_userid, p_cid, p_type, p_ip, NOW());
END //

-- Sign-in by company code, user code and encrypted password: the token with the user.
CREATE PROCEDURE CheckLogin(p_ccode VARCHAR(50), p_usercode VARCHAR(50), p_pswd VARCHAR(200), p_ip VARCHAR(64), p_type VARCHAR(20))
BEGIN
  DECLARE v_cid, v_uid INT;
  DECLARE v_token VARCHAR(64);
  SELECT id INTO v_cid FROM syscompany WHERE companycode = p_ccode;
  IF v_cid IS NULL THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '公司不存在'; END IF;
  SELECT id INTO v_uid FROM sysuser WHERE cid = v_cid AND usercode = p_usercode AND loginpswd = p_pswd AND isstop = 0;
  IF v_uid IS NULL THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '账号或密码错误'; END IF;
  CALL login_issue(v_cid, v_uid, p_type, p_ip, v_token);
  SELECT v_token token, u.id, u.usercode, u.username, u.storeid, u.buyerid, u.cid, c.companycode
    FROM sysuser u JOIN syscompany c ON c.id = u.cid WHERE u.id = v_uid;
END //

-- The POS's sign-in by the user's card number and encrypted password.
CREATE PROCEDURE PosCardChk(p_ccode VARCHAR(50), p_cardno VARCHAR(50), p_pswd VARCHAR(200))
BEGIN
  DECLARE v_usercode VARCHAR(50);
  SELECT u.usercode INTO v_usercode FROM sysuser u JOIN syscompany c ON c.id = u.cid
   WHERE c.companycode = p_ccode AND u.cardno = p_cardno;
  IF v_usercode IS NULL THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '卡号不存在'; END IF;
  CALL CheckLogin(p_ccode, v_usercode, p_pswd, NULL, 'POSCARD');
END //

-- The shopping guide's token for a company and an employee id ('' : the company itself).
CREATE PROCEDURE CheckLogWdg(p_ccode VARCHAR(50), p_empid VARCHAR(20))
BEGIN
  DECLARE v_cid INT;
  DECLARE v_token VARCHAR(64);
  SELECT id INTO v_cid FROM syscompany WHERE companycode = p_ccode;
  IF v_cid IS NULL THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '公司不存在'; END IF;
  CALL login_issue(v_cid, NULLIF(p_empid, ''), 'WDG', NULL, v_token);
  SELECT v_token token;
END //

CREATE PROCEDURE CheckToken(p_token VARCHAR(64))
BEGIN
  IF p_token IS NULL OR NOT EXISTS (SELECT 1 FROM syslogin WHERE token = p_token) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'NoToken：令牌无效，请重新登录';
  END IF;
END //

-- A token for a company's outside app that brings the company's app secret (sysparm 4221).
CREATE PROCEDURE app_token(p_ccode VARCHAR(50), p_secret VARCHAR(200))
BEGIN
  DECLARE v_cid INT;
  DECLARE v_token VARCHAR(64);
  SELECT c.id INTO v_cid FROM syscompany c JOIN sysparm p ON p.cid = c.id AND p.parmcode = '4221'
   WHERE c.companycode = p_ccode AND p.parmvalue = p_secret;
  IF v_cid IS NULL THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '应用密钥无效'; END IF;
  CALL login_issue(v_cid, NULL, 'APP', NULL, v_token);
  SELECT v_token token;
END //

-- One imported member row (SysImport): added, or updated by its member number.
CREATE PROCEDURE defvip_import(p_cid INT, p_vipno VARCHAR(50), p_vipname VARCHAR(100), p_mobil VARCHAR(30))
BEGIN
  IF IFNULL(p_vipno, '') = '' THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '会员号不能为空'; END IF;
  IF EXISTS (SELECT 1 FROM defvip WHERE cid = p_cid AND vipno = p_vipno) THEN
    UPDATE defvip SET vipname = p_vipname, mobil = p_mobil WHERE cid = p_cid AND vipno = p_vipno;
  ELSE
    INSERT INTO defvip (id, cid, vipno, vipname, mobil) SELECT IFNULL(MAX(id), 0) + 1, p_cid, p_vipno, p_vipname, p_mobil FROM defvip;
  END IF;
END //

-- A print batch of p_qty new codes for the barcode: barcode + yyMMddHHmmss + serial.
CREATE PROCEDURE YMPrint(p_cid INT, p_sku VARCHAR(50), p_qty INT)
BEGIN
  DECLARE i INT DEFAULT 1;
  DECLARE v_batch VARCHAR(20) DEFAULT DATE_FORMAT(NOW(6), '%y%m%d%H%i%s%f');
  IF IFNULL(p_sku, '') = '' OR IFNULL(p_qty, 0) <= 0 OR p_qty > 10000 THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '印码条码或数量无效'; END IF;
  WHILE i <= p_qty DO
    INSERT INTO ymcode (cid, sku, code, createtime) VALUES (p_cid, p_sku, CONCAT(p_sku, v_batch, LPAD(i, 5, '0')), NOW());
    SET i = i + 1;
  END WHILE;
END //

DELIMITER ;

-- sample company 1 (code 160101) and its user admin, password 123456, card K0001
INSERT IGNORE INTO syscompany (id, companycode, companyname) VALUES (1, '160101', '示例公司');
INSERT IGNORE INTO sysuser (id, cid, usercode, username, loginpswd, cardno, storeid, buyerid)
  VALUES (1, 1, 'admin', '管理员', '802ADDB5511E8B4F', 'K0001', 1, 1);
-- its report, cube, import target and the accounts at the outside services (here the stand-in stubs/OpenApiServer):
-- 4211/4212 XG push access id, secret; 4221 app secret; 4231/4232 研哲 URL, key;
-- 4241 易之然 URL; 4251/4252 趣盟 URL, key; 4261/4262 收钱吧 terminal sn, key; 4271 通联分账 split rule; 4301-4303 WeCom
-- corp id, app secret, contact secret
INSERT IGNORE INTO sysreport VALUES ('R001', '1', '会员清单', 'select vipno, vipname, mobil from defvip where cid=:1 order by vipno');
INSERT IGNORE INTO syscube VALUES (1, '款色尺码分析', 'select stylename, sizename, clrname, count(*) qty from defskuview where cid=:1 group by stylename, sizename, clrname');
INSERT IGNORE INTO syscubefield VALUES (1, 1, 'V', '款式', NULL, NULL), (1, 2, 'H', '尺码', NULL, NULL), (1, 3, 'P', '颜色', NULL, NULL),
  (1, 4, 'F', '条码数', 'SUM', '#,##0');
INSERT IGNORE INTO sysparm (cid, parmcode, parmvalue) VALUES
  (1, '4211', 'xg-access-1'), (1, '4212', 'xg-secret-1'), (1, '4221', 'app-secret-1'),
  (1, '4231', 'http://127.0.0.1:18301/yanzhe.example'), (1, '4232', 'yz-key-1'), (1, '4241', 'http://127.0.0.1:18301/ezr.example'),
  (1, '4251', 'http://127.0.0.1:18301/qumeng.example'), (1, '4252', 'qm-key-1'), (1, '4261', 'sqb-terminal-1'), (1, '4262', 'sqb-key-1'),
  (1, '4271', '990581007426001:30'), (1, '4301', 'wwsample0001'), (1, '4302', 'qy-app-secret'), (1, '4303', 'qy-contact-secret');
