-- The WeChat Open Platform and WeCom callbacks (routewx.ashx, routeback.ashx, routewdg.aspx, 004): the central list of
-- companies (SYSCOMPANYAll, read through route.YUN) and, in the company's database, its WeCom settings, the
-- official account's fans and the guides' WeCom customers. Re-runnable: drops only its own procedures.
DROP PROCEDURE IF EXISTS crm_fansadd;
DROP PROCEDURE IF EXISTS crm_friendadd;
DROP PROCEDURE IF EXISTS crm_friendedit;
DROP PROCEDURE IF EXISTS crm_getwelcome;
DROP PROCEDURE IF EXISTS crm_frienddel;
DROP PROCEDURE IF EXISTS crm_GetUserId;
DROP PROCEDURE IF EXISTS crm_OpenUserId;
DROP FUNCTION IF EXISTS crm_empid;

-- companies: their official account (appid, its refresh token), WeCom corp (plain and encrypted id) and server
CREATE TABLE IF NOT EXISTS SYSCOMPANYAll (
  companycode VARCHAR(20) PRIMARY KEY, cid INT NOT NULL, companyname VARCHAR(100), appid VARCHAR(64), appfresh VARCHAR(200),
  corpid VARCHAR(64), opencorpid VARCHAR(64), posturl VARCHAR(200)
);
-- a company's WeCom: the suite's permanent code and app, and delstop=1 to disable a guide who deletes a customer
CREATE TABLE IF NOT EXISTS CRMCONFIG (cid INT PRIMARY KEY, corpid VARCHAR(64), pcode VARCHAR(200), agentid VARCHAR(20), delstop INT DEFAULT 0);
CREATE TABLE IF NOT EXISTS defvip (id INT PRIMARY KEY, cid INT NOT NULL, vipno VARCHAR(50) NOT NULL, vipname VARCHAR(100), mobil VARCHAR(30));
ALTER TABLE defvip ADD COLUMN IF NOT EXISTS openid VARCHAR(64), ADD COLUMN IF NOT EXISTS iswx INT DEFAULT 0;
CREATE TABLE IF NOT EXISTS defemp (id INT PRIMARY KEY, cid INT NOT NULL, mobil VARCHAR(30), empname VARCHAR(60));
ALTER TABLE defemp ADD COLUMN IF NOT EXISTS qyqr_code VARCHAR(500), ADD COLUMN IF NOT EXISTS qyopenid VARCHAR(64),
  ADD COLUMN IF NOT EXISTS qyuserid VARCHAR(64), ADD COLUMN IF NOT EXISTS qystatus INT DEFAULT 0;
-- the official account's fans, with the guide (empid) or store (shopid, '-id' for a store scene) they came by
CREATE TABLE IF NOT EXISTS crmfans (
  id INT AUTO_INCREMENT PRIMARY KEY, cid INT NOT NULL, openid VARCHAR(64) NOT NULL, unionid VARCHAR(64), nickname VARCHAR(100),
  empid VARCHAR(20), shopid VARCHAR(20), isdel INT DEFAULT 0, deltime DATETIME, createtime DATETIME, UNIQUE KEY crmfans_openid (cid, openid)
);
-- the guides' WeCom customers, the welcome texts and the log of deletions
CREATE TABLE IF NOT EXISTS crmfriend (
  id INT AUTO_INCREMENT PRIMARY KEY, cid INT NOT NULL, empid INT, userid VARCHAR(64), external_userid VARCHAR(64) NOT NULL,
  name VARCHAR(100), type INT, unionid VARCHAR(64), iswelcome INT DEFAULT 0, isdel INT DEFAULT 0, deltime DATETIME, createtime DATETIME,
  UNIQUE KEY crmfriend_user (cid, empid, external_userid)
);
CREATE TABLE IF NOT EXISTS crmwelcome (
  cid INT PRIMARY KEY, sendmsg VARCHAR(500), push_page INT DEFAULT 0, title VARCHAR(100), picurl VARCHAR(500), appid VARCHAR(64), page VARCHAR(200)
);
CREATE TABLE IF NOT EXISTS crmfriendlog (id INT AUTO_INCREMENT PRIMARY KEY, cid INT, xml MEDIUMTEXT, isdelete INT, createtime DATETIME);

DELIMITER //

-- A fan following the account (user/info as XML): kept once per company, with the guide or store of the scene.
CREATE PROCEDURE crm_fansadd(p_cid INT, p_empid VARCHAR(20), p_shopid VARCHAR(20), p_xml MEDIUMTEXT)
BEGIN
  INSERT INTO crmfans (cid, openid, unionid, nickname, empid, shopid, createtime)
  VALUES (p_cid, ExtractValue(p_xml, '/*/openid'), ExtractValue(p_xml, '/*/unionid'), ExtractValue(p_xml, '/*/nickname'),
          NULLIF(p_empid, ''), NULLIF(p_shopid, ''), NOW())
  ON DUPLICATE KEY UPDATE nickname = VALUES(nickname), empid = IFNULL(VALUES(empid), empid), shopid = IFNULL(VALUES(shopid), shopid),
    isdel = 0, deltime = NULL;
END //

-- The guide's employee id for a WeCom user id (plain or encrypted).
CREATE FUNCTION crm_empid(p_userid VARCHAR(64)) RETURNS INT READS SQL DATA
  RETURN (SELECT MAX(id) FROM defemp WHERE p_userid IN (qyuserid, qyopenid)) //

-- A new customer of a guide: externalcontact/get as XML with the guide's employee id in UserID; answers its id.
CREATE PROCEDURE crm_friendadd(p_xml MEDIUMTEXT)
BEGIN
  DECLARE v_empid INT DEFAULT ExtractValue(p_xml, '/*/UserID');
  DECLARE v_cid INT;
  SELECT cid INTO v_cid FROM defemp WHERE id = v_empid;
  IF v_cid IS NULL THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '导购不存在'; END IF;
  INSERT INTO crmfriend (cid, empid, userid, external_userid, name, type, unionid, createtime)
  VALUES (v_cid, v_empid, ExtractValue(p_xml, '/*/follow_user[1]/userid'), ExtractValue(p_xml, '/*/external_contact/external_userid'),
          ExtractValue(p_xml, '/*/external_contact/name'), ExtractValue(p_xml, '/*/external_contact/type'),
          ExtractValue(p_xml, '/*/external_contact/unionid'), NOW())
  ON DUPLICATE KEY UPDATE name = VALUES(name), isdel = 0, deltime = NULL, id = LAST_INSERT_ID(id);
  SELECT LAST_INSERT_ID() id;
END //

-- A customer's data changed in WeCom.
CREATE PROCEDURE crm_friendedit(p_empid VARCHAR(20), p_userid VARCHAR(64), p_xml MEDIUMTEXT)
BEGIN
  UPDATE crmfriend SET name = ExtractValue(p_xml, '/*/external_contact/name'), unionid = ExtractValue(p_xml, '/*/external_contact/unionid')
   WHERE empid = p_empid AND external_userid = ExtractValue(p_xml, '/*/external_contact/external_userid');
END //

-- The guide's welcome: text (with the guide's name for {emp}) and the mini-program card (push_page 1) whose picture
-- is picurl, or a file of the company's server (posturl/Server/picurl).
CREATE PROCEDURE crm_getwelcome(p_empid VARCHAR(20), p_posturl VARCHAR(200))
BEGIN
  SELECT REPLACE(w.sendmsg, '{emp}', e.empname) SENDMSG, w.push_page, w.title,
         CASE WHEN w.picurl LIKE 'http%' THEN w.picurl ELSE CONCAT(p_posturl, '/Server/', w.picurl) END url, w.appid, w.page
    FROM defemp e JOIN crmwelcome w ON w.cid = e.cid WHERE e.id = p_empid;
END //

-- A customer deleted the guide (p_isdelete 0) or the guide the customer (1): logged, the customer marked deleted;
-- answers the guide's WeCom user id to disable when the company does not allow guides to delete customers.
CREATE PROCEDURE crm_frienddel(p_xml MEDIUMTEXT, p_isdelete INT)
BEGIN
  DECLARE v_empid INT DEFAULT crm_empid(ExtractValue(p_xml, '/T/UserID'));
  DECLARE v_cid INT;
  SELECT cid INTO v_cid FROM defemp WHERE id = v_empid;
  INSERT INTO crmfriendlog (cid, xml, isdelete, createtime) VALUES (v_cid, p_xml, p_isdelete, NOW());
  UPDATE crmfriend SET isdel = 1, deltime = NOW() WHERE empid = v_empid AND external_userid = ExtractValue(p_xml, '/T/ExternalUserID');
  SELECT IFNULL(MAX(e.qyuserid), '') FROM defemp e JOIN CRMCONFIG c ON c.cid = e.cid
   WHERE e.id = v_empid AND p_isdelete = 1 AND c.delstop = 1;
END //

-- The WeCom user ids of the company's guides whose encrypted id is not known yet.
CREATE PROCEDURE crm_GetUserId(p_cid INT)
BEGIN
  SELECT qyuserid FROM defemp WHERE cid = p_cid AND qyuserid IS NOT NULL AND qyopenid IS NULL;
END //

-- batch/userid_to_openuserid as XML: keeps each guide's encrypted id.
CREATE PROCEDURE crm_OpenUserId(p_cid INT, p_xml MEDIUMTEXT)
BEGIN
  DECLARE i INT DEFAULT 1;
  WHILE i <= ExtractValue(p_xml, 'count(/*/open_userid_list)') DO
    UPDATE defemp SET qyopenid = ExtractValue(p_xml, CONCAT('/*/open_userid_list[', i, ']/open_userid'))
     WHERE cid = p_cid AND qyuserid = ExtractValue(p_xml, CONCAT('/*/open_userid_list[', i, ']/userid'));
    SET i = i + 1;
  END WHILE;
END //

DELIMITER ;

-- company 160101 (cid 1): official account wxa0000000000001 and WeCom corp wwsample0001 (as the stand-ins know
-- them), served by the site itself; guide 王导购 (employee 11, WeCom user wang) with his WeCom QR code; a member
-- V000011 whose official-account openid is o_fan_1
INSERT IGNORE INTO SYSCOMPANYAll (companycode, cid, companyname, appid, corpid, opencorpid, posturl)
  VALUES ('160101', 1, '示例公司', 'wxa0000000000001', 'wwsample0001', CONCAT('wp', MD5('wwsample0001')), 'http://127.0.0.1:8080');
INSERT IGNORE INTO CRMCONFIG (cid, corpid, delstop) VALUES (1, 'wwsample0001', 1);
INSERT IGNORE INTO defemp (id, cid, mobil, empname, qyqr_code, qyuserid) VALUES
  (11, 1, '13800000011', '王导购', 'http://127.0.0.1:18301/img.example/qr/E11.png', 'wang');
INSERT IGNORE INTO crmwelcome (cid, sendmsg, push_page, title, picurl, appid, page) VALUES
  (1, '您好，我是您的专属导购{emp}', 1, '会员中心', 'http://127.0.0.1:18301/img.example/wdg/welcome.png', 'wxsample0001', 'pages/index/index');
INSERT IGNORE INTO defvip (id, cid, vipno, vipname, mobil, openid) VALUES (11, 1, 'V000011', '关注会员', '13800000012', 'o_fan_1');
