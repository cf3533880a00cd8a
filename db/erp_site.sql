-- The site's first handlers (004): member lookup, ChinaUMS self-checkout callbacks, the carrier's logistics
-- push, Youzan pushes, the API log and the database clock. Re-runnable: drops only its own procedures.
DROP PROCEDURE IF EXISTS tmpretail_getums;
DROP PROCEDURE IF EXISTS tmpretail_setums;
DROP PROCEDURE IF EXISTS APILOG_ADD2;
DROP PROCEDURE IF EXISTS ytzapi;
DROP PROCEDURE IF EXISTS yzmsg_add;
DROP PROCEDURE IF EXISTS yzmsg_addcode;
DROP PROCEDURE IF EXISTS getsysdate;
DROP FUNCTION IF EXISTS xmlval;

-- members (query.ashx looks them up by mobile number)
CREATE TABLE IF NOT EXISTS defvip (
  id INT PRIMARY KEY, cid INT NOT NULL, vipno VARCHAR(50) NOT NULL, vipname VARCHAR(100), mobil VARCHAR(30),
  KEY defvip_mobil (cid, mobil)
);

-- the self-checkout's open sales; the ChinaUMS columns record the terminal's payment
CREATE TABLE IF NOT EXISTS tmpretail (
  id INT PRIMARY KEY, cid INT NOT NULL, masterid VARCHAR(50) NOT NULL, famount DECIMAL(14,2), storeid INT,
  createid INT, umstxnid VARCHAR(64), umstermid VARCHAR(64), umspaytime DATETIME,
  UNIQUE KEY tmpretail_masterid (masterid)
);

-- requests and answers of the outside callers
CREATE TABLE IF NOT EXISTS apilog (
  id INT AUTO_INCREMENT PRIMARY KEY, cid INT, req MEDIUMTEXT, resp MEDIUMTEXT, createtime DATETIME
);

-- the carrier's logistics status pushes
CREATE TABLE IF NOT EXISTS ytzlog (
  id INT AUTO_INCREMENT PRIMARY KEY, cid INT, txlogisticid VARCHAR(64), mailno VARCHAR(64), infotype VARCHAR(30),
  infocontent VARCHAR(200), remark VARCHAR(500), accepttime VARCHAR(30), xml MEDIUMTEXT, createtime DATETIME
);

-- Youzan push messages and authorisation codes
CREATE TABLE IF NOT EXISTS yzmsg (
  id INT AUTO_INCREMENT PRIMARY KEY, client_id VARCHAR(64), kdt_id BIGINT, msgid VARCHAR(64), type VARCHAR(100),
  msg MEDIUMTEXT, createtime DATETIME, UNIQUE KEY yzmsg_msgid (client_id, msgid)
);
CREATE TABLE IF NOT EXISTS yzcode (
  id INT AUTO_INCREMENT PRIMARY KEY, code VARCHAR(200), state VARCHAR(200), rawurl VARCHAR(2000), createtime DATETIME
);

DELIMITER //

-- ChinaUMS order query: the company, the amount due in fen and the text the terminal shows.
-- The merchant number must be the company's (sysparm 3021) when the company has set one.
CREATE PROCEDURE tmpretail_getums(p_orderid VARCHAR(50), p_merid VARCHAR(64))
BEGIN
  DECLARE v_cid INT;
  DECLARE v_merid VARCHAR(2000);
  SELECT cid INTO v_cid FROM tmpretail WHERE masterid = p_orderid;
  IF v_cid IS NULL THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '订单不存在';
  END IF;
  SELECT parmvalue INTO v_merid FROM sysparm WHERE cid = v_cid AND parmcode = '3021';
  IF IFNULL(v_merid, '') <> '' AND v_merid <> IFNULL(p_merid, '') THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '商户号不符';
  END IF;
  SELECT cid, CAST(ROUND(famount * 100) AS CHAR) payamt,
         CONCAT('订单', masterid, ' 应付', CAST(famount AS CHAR), '元') querydisplay
    FROM tmpretail WHERE masterid = p_orderid;
END //

-- ChinaUMS payment result: marks the sale paid by the terminal's transaction and answers its company.
CREATE PROCEDURE tmpretail_setums(p_orderid VARCHAR(50), p_txnid VARCHAR(64), p_termid VARCHAR(64))
BEGIN
  DECLARE v_cid INT;
  SELECT cid INTO v_cid FROM tmpretail WHERE masterid = p_orderid;
  IF v_cid IS NULL THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '订单不存在';
  END IF;
  UPDATE tmpretail SET umstxnid = p_txnid, umstermid = p_termid, umspaytime = NOW() WHERE masterid = p_orderid;
  SELECT v_cid cid;
END //

CREATE PROCEDURE APILOG_ADD2(p_cid INT, p_req MEDIUMTEXT, p_resp MEDIUMTEXT)
BEGIN
  INSERT INTO apilog (cid, req, resp, createtime) VALUES (p_cid, p_req, p_resp, NOW());
END //

-- ExtractValue() leaves the five XML entities as written: the text of a node with them decoded.
CREATE FUNCTION xmlval(p_xml MEDIUMTEXT, p_path VARCHAR(200)) RETURNS MEDIUMTEXT DETERMINISTIC
  RETURN REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(ExtractValue(p_xml, p_path),
    '&lt;', '<'), '&gt;', '>'), '&quot;', '"'), '&apos;', ''''), '&amp;', '&') //

-- The carrier's push: <UpdateInfo><txLogisticID/><mailNo/><infoType/><infoContent/><remark/><acceptTime/></UpdateInfo>
CREATE PROCEDURE ytzapi(p_cid INT, p_xml MEDIUMTEXT)
BEGIN
  IF ExtractValue(p_xml, 'count(/*/txLogisticID)') = 0 THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '缺少物流单号';
  END IF;
  INSERT INTO ytzlog (cid, txlogisticid, mailno, infotype, infocontent, remark, accepttime, xml, createtime)
  VALUES (p_cid, xmlval(p_xml, '/*/txLogisticID'), xmlval(p_xml, '/*/mailNo'),
          xmlval(p_xml, '/*/infoType'), xmlval(p_xml, '/*/infoContent'),
          xmlval(p_xml, '/*/remark'), xmlval(p_xml, '/*/acceptTime'), p_xml, NOW());
END //

-- A Youzan push, kept once per (client_id, message id).
CREATE PROCEDURE yzmsg_add(p_client_id VARCHAR(64), p_kdt_id BIGINT, p_id VARCHAR(64), p_type VARCHAR(100), p_msg MEDIUMTEXT)
BEGIN
  INSERT IGNORE INTO yzmsg (client_id, kdt_id, msgid, type, msg, createtime)
  VALUES (p_client_id, p_kdt_id, p_id, p_type, p_msg, NOW());
END //

-- The authorisation callback .../yzmsg.ashx?code=...&state=...: keeps the code and state.
CREATE PROCEDURE yzmsg_addcode(p_rawurl VARCHAR(2000))
BEGIN
  DECLARE v_q VARCHAR(2000) DEFAULT CONCAT('&', SUBSTRING_INDEX(p_rawurl, '?', -1), '&');
  INSERT INTO yzcode (code, state, rawurl, createtime)
  VALUES (IF(LOCATE('&code=', v_q) > 0, SUBSTRING_INDEX(SUBSTRING_INDEX(v_q, '&code=', -1), '&', 1), NULL),
          IF(LOCATE('&state=', v_q) > 0, SUBSTRING_INDEX(SUBSTRING_INDEX(v_q, '&state=', -1), '&', 1), NULL),
          p_rawurl, NOW());
END //

CREATE PROCEDURE getsysdate()
BEGIN
  SELECT DATE_FORMAT(NOW(), '%Y-%m-%d %H:%i:%s') sysdate;
END //

DELIMITER ;

-- sample company 1: a member, an open self-checkout sale and the ChinaUMS signing key
INSERT IGNORE INTO defvip (id, cid, vipno, vipname, mobil) VALUES (1, 1, 'V000001', '张三', '13800000001');
INSERT IGNORE INTO tmpretail (id, cid, masterid, famount, storeid, createid) VALUES (1, 1, 'ZS20240001', 88.50, 1, 1);
INSERT IGNORE INTO sysparm (cid, parmcode, parmvalue) VALUES (1, '3020', 'ums-sample-key-1');
