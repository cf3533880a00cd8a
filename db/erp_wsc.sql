-- 004's mini-shop API (wscapi.ashx, posapi.ashx) and the generic API (APIFunc.Request), and 005's WeChat shipping
-- upload (WeChatSendExpressAPI.Send). Procedures read the request XML <root><field>..</field>..</root> with xmlval().

-- companies: ccode = companycode
CREATE TABLE IF NOT EXISTS syscompany (id INT PRIMARY KEY, companycode VARCHAR(20) NOT NULL, companyname VARCHAR(100));
-- the generic APIs a company registers: APIFunc.Request answers api through proc and its ntables result sets
CREATE TABLE IF NOT EXISTS sysapi (
  cid INT NOT NULL, api VARCHAR(64) NOT NULL, proc VARCHAR(64) NOT NULL, ntables INT NOT NULL, PRIMARY KEY (cid, api)
);
-- the companies' WeChat mini-programs (wsc_cid, GetWscToken)
CREATE TABLE IF NOT EXISTS wsc_app (
  appid VARCHAR(64) PRIMARY KEY, cid INT NOT NULL, secret VARCHAR(128) NOT NULL, cliend_id VARCHAR(64)
);
CREATE TABLE IF NOT EXISTS defstore (cid INT NOT NULL, id INT NOT NULL, name VARCHAR(60), PRIMARY KEY (id));
CREATE TABLE IF NOT EXISTS defvip (id INT PRIMARY KEY, cid INT NOT NULL, vipno VARCHAR(50) NOT NULL, vipname VARCHAR(100), mobil VARCHAR(30));
ALTER TABLE defvip ADD COLUMN IF NOT EXISTS applet_openid VARCHAR(64), ADD COLUMN IF NOT EXISTS unionid VARCHAR(64),
  ADD COLUMN IF NOT EXISTS nickname VARCHAR(100), ADD COLUMN IF NOT EXISTS avatarurl VARCHAR(500),
  ADD COLUMN IF NOT EXISTS mdin DECIMAL(14,2) DEFAULT 0, ADD COLUMN IF NOT EXISTS mdout DECIMAL(14,2) DEFAULT 0,
  ADD COLUMN IF NOT EXISTS viptypeid INT, ADD COLUMN IF NOT EXISTS storeid INT, ADD COLUMN IF NOT EXISTS empid INT,
  ADD COLUMN IF NOT EXISTS external_userid VARCHAR(64);
CREATE TABLE IF NOT EXISTS defviptype (cid INT NOT NULL, id INT NOT NULL, name VARCHAR(60), PRIMARY KEY (cid, id));
-- staff; a shop guide (微导购) has a WeCom avatar, QR code, openid and app (agentid) for messages
CREATE TABLE IF NOT EXISTS defemp (id INT PRIMARY KEY, cid INT NOT NULL, mobil VARCHAR(30), empname VARCHAR(60));
ALTER TABLE defemp ADD COLUMN IF NOT EXISTS qyavatar VARCHAR(500), ADD COLUMN IF NOT EXISTS qyqr_code VARCHAR(500),
  ADD COLUMN IF NOT EXISTS qyopenid VARCHAR(64), ADD COLUMN IF NOT EXISTS agentid INT;
-- styles of the shop, their sizes (one row per colour and size) and each store's stock of them
CREATE TABLE IF NOT EXISTS defstyle (id INT PRIMARY KEY, cid INT NOT NULL, style VARCHAR(50), wsname VARCHAR(100), dprice DECIMAL(14,2));
ALTER TABLE defstyle ADD COLUMN IF NOT EXISTS wsname VARCHAR(100), ADD COLUMN IF NOT EXISTS dprice DECIMAL(14,2), ADD COLUMN IF NOT EXISTS pretype INT DEFAULT 0, ADD COLUMN IF NOT EXISTS exgname VARCHAR(60),
  ADD COLUMN IF NOT EXISTS imgurl VARCHAR(500);
CREATE TABLE IF NOT EXISTS defstylesize (id INT PRIMARY KEY, styleid INT NOT NULL, clrname VARCHAR(50), sizename VARCHAR(50), sku VARCHAR(50));
CREATE TABLE IF NOT EXISTS wsstock (sizeid INT NOT NULL, storeid INT NOT NULL, qty INT, qtypre INT, qtyexg INT, PRIMARY KEY (sizeid, storeid));
-- the members' favourites
CREATE TABLE IF NOT EXISTS wscollect (id INT AUTO_INCREMENT PRIMARY KEY, cid INT, vipid INT, styleid INT, createtime DATETIME);
-- 005: shop orders, top-ups and gift-card sales whose shipping WeChat is told of (WXSENDSTATUS 4 sent, 2 refused)
CREATE TABLE IF NOT EXISTS wsorder (
  id INT PRIMARY KEY, cid INT NOT NULL, vipid INT, status INT, masterid VARCHAR(50), trafficid VARCHAR(30), trafficno VARCHAR(50),
  mobil VARCHAR(30), wxsendstatus INT, wxsenderrmsg VARCHAR(2000)
);
CREATE TABLE IF NOT EXISTS busamountadj (
  id INT PRIMARY KEY, cid INT NOT NULL, vipid INT, submiter INT, masterid VARCHAR(50), wxsendstatus INT, wxsenderrmsg VARCHAR(2000)
);
CREATE TABLE IF NOT EXISTS wsgiftsaledt (
  id INT PRIMARY KEY, cid INT NOT NULL, vipid INT, masterid VARCHAR(50), wxsendstatus INT, wxsenderrmsg VARCHAR(2000)
);

DELIMITER //

-- "cid,ccode,secret,cliend_id" of a mini-program
CREATE OR REPLACE PROCEDURE wsc_cid(p_appid VARCHAR(64))
BEGIN
  IF NOT EXISTS (SELECT 1 FROM wsc_app WHERE appid = p_appid) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '小程序未注册';
  END IF;
  SELECT CONCAT(a.cid, ',', b.companycode, ',', a.secret, ',', IFNULL(a.cliend_id, '')) FROM wsc_app a JOIN syscompany b ON b.id = a.cid
   WHERE a.appid = p_appid;
END //

-- the member of the mini-program's openid
CREATE OR REPLACE PROCEDURE wsc_userinfo(p_xml MEDIUMTEXT, p_openid VARCHAR(64))
BEGIN
  SELECT v.id ID, v.storeid storeid, s.name storename, v.viptypeid viptypeid, t.name viptype, v.mobil MOBIL, v.nickname NICKNAME,
         v.avatarurl AVATARURL, IF(v.empid IS NULL, '0', '1') canShare
    FROM defvip v LEFT JOIN defstore s ON s.cid = v.cid AND s.id = v.storeid LEFT JOIN defviptype t ON t.cid = v.cid AND t.id = v.viptypeid
   WHERE v.cid = xmlval(p_xml, '/*/cid') AND v.applet_openid = p_openid;
END //

-- registers the mini-program's user by mobile (binding an existing member); the guide who shared (empid) is kept
CREATE OR REPLACE PROCEDURE wsc_useradd(p_xml MEDIUMTEXT)
BEGIN
  DECLARE v_cid INT DEFAULT xmlval(p_xml, '/*/cid');
  DECLARE v_mobil VARCHAR(30) DEFAULT xmlval(p_xml, '/*/mobile');
  DECLARE v_id INT;
  IF v_mobil = '' OR xmlval(p_xml, '/*/openid') = '' THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '缺少手机号或openid';
  END IF;
  SELECT MAX(id) INTO v_id FROM defvip WHERE cid = v_cid AND mobil = v_mobil;
  IF v_id IS NULL THEN
    SELECT IFNULL(MAX(id), 0) + 1 INTO v_id FROM defvip;
    INSERT INTO defvip (id, cid, vipno, mobil, viptypeid, storeid) VALUES (v_id, v_cid, CONCAT('W', LPAD(v_id, 6, '0')), v_mobil, 1,
      NULLIF(xmlval(p_xml, '/*/storeid'), ''));
  END IF;
  UPDATE defvip SET applet_openid = xmlval(p_xml, '/*/openid'), unionid = NULLIF(xmlval(p_xml, '/*/unionid'), ''),
         nickname = xmlval(p_xml, '/*/nickName'), avatarurl = xmlval(p_xml, '/*/avatarUrl'),
         empid = IFNULL(NULLIF(xmlval(p_xml, '/*/empid'), ''), empid)
   WHERE id = v_id;
  SELECT id VIPID, vipno VIPNO, applet_openid openid, IFNULL(unionid, '') unionid, mobil MOBIL FROM defvip WHERE id = v_id;
  SELECT id ID, name NAME FROM defviptype WHERE cid = v_cid AND id = (SELECT viptypeid FROM defvip WHERE id = v_id);
END //

CREATE OR REPLACE PROCEDURE wsc_useradd_crm(p_vipid INT, p_external_userid VARCHAR(64))
BEGIN
  UPDATE defvip SET external_userid = p_external_userid WHERE id = p_vipid;
END //

-- the guide who shared is told of the new member
CREATE OR REPLACE PROCEDURE wsc_useradd_task(p_vipid INT)
BEGIN
  SELECT e.agentid AGENTID, e.qyopenid QYOPENID, CONCAT('新会员注册：', v.mobil) REMARK
    FROM defvip v JOIN defemp e ON e.id = v.empid WHERE v.id = p_vipid;
END //

-- a style: data, its colours, their sizes and its pictures (APIFunc.GetDataSet naming)
CREATE OR REPLACE PROCEDURE wsc_goods(p_xml MEDIUMTEXT)
BEGIN
  DECLARE v_styleid INT DEFAULT xmlval(p_xml, '/*/styleid');
  IF NOT EXISTS (SELECT 1 FROM defstyle WHERE id = v_styleid AND cid = xmlval(p_xml, '/*/cid')) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '商品不存在';
  END IF;
  SELECT id ID, style STYLE, wsname WSNAME, dprice DPRICE, pretype PRETYPE, IFNULL(exgname, '') EXGNAME FROM defstyle WHERE id = v_styleid;
  SELECT '' color, MIN(id) ID, clrname CLRNAME FROM defstylesize WHERE styleid = v_styleid GROUP BY clrname ORDER BY MIN(id);
  SELECT (SELECT MIN(b.id) FROM defstylesize b WHERE b.styleid = a.styleid AND b.clrname = a.clrname) `color.SIZEDETAIL`,
         a.id ID, a.sizename SIZENAME, a.sku SKU
    FROM defstylesize a WHERE a.styleid = v_styleid ORDER BY a.id;
  SELECT '' pic, imgurl URL FROM defstyle WHERE id = v_styleid AND imgurl IS NOT NULL;
END //

-- the store's stock of the style's sizes: ordinary, pre-sale (pretype 1) or exchange (isexg 1)
CREATE OR REPLACE PROCEDURE wsc_goodsqty(p_xml MEDIUMTEXT)
BEGIN
  SELECT z.id, CASE WHEN xmlval(p_xml, '/*/isexg') = '1' THEN IFNULL(k.qtyexg, 0)
                    WHEN xmlval(p_xml, '/*/pretype') = '1' THEN IFNULL(k.qtypre, 0) ELSE IFNULL(k.qty, 0) END qty
    FROM defstylesize z LEFT JOIN wsstock k ON k.sizeid = z.id AND k.storeid = xmlval(p_xml, '/*/storeid')
   WHERE z.styleid = xmlval(p_xml, '/*/styleid');
END //

-- a favourite (kept once): its id and the member's guide to tell; then the member's favourites
CREATE OR REPLACE PROCEDURE wsc_collectAdd(p_xml MEDIUMTEXT)
BEGIN
  DECLARE v_vipid INT DEFAULT xmlval(p_xml, '/*/vipid');
  DECLARE v_styleid INT DEFAULT xmlval(p_xml, '/*/styleid');
  DECLARE v_id INT;
  SELECT MAX(id) INTO v_id FROM wscollect WHERE vipid = v_vipid AND styleid = v_styleid;
  IF v_id IS NULL THEN
    INSERT INTO wscollect (cid, vipid, styleid, createtime) VALUES (xmlval(p_xml, '/*/cid'), v_vipid, v_styleid, NOW());
    SET v_id = LAST_INSERT_ID();
  END IF;
  SELECT v_id ID, IFNULL(e.agentid, 0) AGENTID, IFNULL(e.qyopenid, '') QYOPENID,
         CONCAT('会员', v.mobil, '收藏了', IFNULL(s.wsname, '')) REMARK
    FROM defvip v LEFT JOIN defemp e ON e.id = v.empid LEFT JOIN defstyle s ON s.id = v_styleid WHERE v.id = v_vipid;
  SELECT '' collect, c.id ID, c.styleid STYLEID, s.wsname WSNAME FROM wscollect c LEFT JOIN defstyle s ON s.id = c.styleid
   WHERE c.vipid = v_vipid ORDER BY c.id;
END //

-- removes a favourite; answers its style
CREATE OR REPLACE PROCEDURE wsc_collectDel(p_id INT)
BEGIN
  DECLARE v_styleid INT;
  SELECT styleid INTO v_styleid FROM wscollect WHERE id = p_id;
  DELETE FROM wscollect WHERE id = p_id;
  SELECT v_styleid styleid;
END //

-- generic API wsc_storeList: the company's stores
CREATE OR REPLACE PROCEDURE wsc_storelist(p_xml MEDIUMTEXT)
BEGIN
  DECLARE v_cid INT DEFAULT xmlval(p_xml, '/*/cid');
  SELECT COUNT(*) COUNT FROM defstore WHERE cid = v_cid;
  SELECT '' store, id ID, name NAME FROM defstore WHERE cid = v_cid ORDER BY id;
END //

DELIMITER ;

-- sample company 1 (ccode 160101): its mini-program, CRM (sysparm 4810, here the stand-in), WeChat Pay merchant (4802),
-- a generic API, a member type, a guide, a style with two colours and three sizes, and 005's pending shipments
INSERT IGNORE INTO syscompany (id, companycode, companyname) VALUES (1, '160101', '示例公司');
INSERT IGNORE INTO wsc_app (appid, cid, secret, cliend_id) VALUES ('wxsample0001', 1, 'sample-secret-1', 'client-1');
INSERT IGNORE INTO sysapi (cid, api, proc, ntables) VALUES (1, 'wsc_storeList', 'wsc_storelist', 2);
INSERT IGNORE INTO sysparm (cid, parmcode, parmvalue) VALUES (1, '4810', 'http://127.0.0.1:18301/crm.example'), (1, '4802', '1900000001');
INSERT IGNORE INTO defstore (cid, id, name) VALUES (1, 1, '旗舰店');
INSERT IGNORE INTO defviptype (cid, id, name) VALUES (1, 1, '普通会员');
INSERT IGNORE INTO defemp (id, cid, mobil, empname, qyavatar, qyqr_code, qyopenid, agentid) VALUES
  (1, 1, '13800000009', '李导购', 'http://127.0.0.1:18301/img.example/avatar/E1.png', 'http://127.0.0.1:18301/img.example/qr/E1.png', 'qy_li', 1000002);
UPDATE defvip SET applet_openid = 'o_sample_1', viptypeid = 1, storeid = 1, empid = 1 WHERE id = 1 AND applet_openid IS NULL;
INSERT IGNORE INTO defvip (id, cid, vipno, vipname, mobil, viptypeid, storeid) VALUES (2, 1, 'V000002', '李导购', '13800000009', 1, 1);
INSERT IGNORE INTO defstyle (id, cid, style, wsname, dprice, pretype, exgname, imgurl) VALUES
  (1, 1, 'S2401', '羊毛大衣', 899, 0, '积分换购', 'http://127.0.0.1:18301/img.example/style/S2401.png');
INSERT IGNORE INTO defstylesize (id, styleid, clrname, sizename, sku) VALUES
  (1, 1, '黑色', 'M', '6901000000011'), (2, 1, '黑色', 'L', '6901000000028'), (3, 1, '驼色', 'M', '6901000000059');
INSERT IGNORE INTO wsstock (sizeid, storeid, qty, qtypre, qtyexg) VALUES (1, 1, 5, 20, 1), (2, 1, 0, 20, 0), (3, 1, 2, 20, 2);
INSERT IGNORE INTO wsorder (id, cid, vipid, status, masterid, trafficid, trafficno, mobil) VALUES
  (1, 1, 1, 1, 'WS20261201001', 'SF', 'SF1000000001', '13800000001'), (2, 1, 1, 2, 'WS20261201002', 'SF', 'SF1000000002', '13800000001'),
  (3, 1, 2, 1, 'WS20261201003', 'SF', 'SF1000000003', '13800000009');
INSERT IGNORE INTO busamountadj (id, cid, vipid, submiter, masterid) VALUES (1, 1, 1, 1, 'CZ20261201001');
INSERT IGNORE INTO wsgiftsaledt (id, cid, vipid, masterid) VALUES (1, 1, 1, 'LK20261201001');
