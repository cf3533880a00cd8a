-- The clients' data API (API.ashx, appapi.ashx, appleapi.ashx, 004): companies, users, sign-in tokens and the
-- procedures that issue and check them. sysuser.loginpswd holds Func.Encrypt(password).
DROP PROCEDURE IF EXISTS CheckLogin;
DROP PROCEDURE IF EXISTS CheckLogWdg;
DROP PROCEDURE IF EXISTS PosCardChk;
DROP PROCEDURE IF EXISTS CheckToken;
DROP PROCEDURE IF EXISTS login_issue;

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

DELIMITER ;

-- sample company 1 (code 160101) and its user admin, password 123456, card K0001
INSERT IGNORE INTO syscompany (id, companycode, companyname) VALUES (1, '160101', '示例公司');
INSERT IGNORE INTO sysuser (id, cid, usercode, username, loginpswd, cardno, storeid, buyerid)
  VALUES (1, 1, 'admin', '管理员', '802ADDB5511E8B4F', 'K0001', 1, 1);
