-- 004's WeChat member site (Vip/ pages, VipHandle.ashx, WXAuth, WXUrl) and its utility pages (BusFund, GetTraffic,
-- GetDoc): the member-card settings, menus, stores, members' stored value, purchases, points, messages, coupons,
-- bookings, exchanges, the official account's events, bus-fund notices, parcels and documents.
-- Company settings (sysparm): 3600 official-account APPID, 3601 its secret, 3602 SMS gateway URL, 3603 document key.
CREATE TABLE IF NOT EXISTS defvip (id INT PRIMARY KEY, cid INT NOT NULL, vipno VARCHAR(50) NOT NULL, vipname VARCHAR(100), mobil VARCHAR(30));
ALTER TABLE defvip ADD COLUMN IF NOT EXISTS openid VARCHAR(64), ADD COLUMN IF NOT EXISTS vippswd VARCHAR(64),
  ADD COLUMN IF NOT EXISTS innno VARCHAR(50), ADD COLUMN IF NOT EXISTS birthday DATE, ADD COLUMN IF NOT EXISTS sex INT,
  ADD COLUMN IF NOT EXISTS address VARCHAR(200), ADD COLUMN IF NOT EXISTS cardno VARCHAR(50),
  ADD COLUMN IF NOT EXISTS amount DECIMAL(14,2) DEFAULT 0, ADD COLUMN IF NOT EXISTS score INT DEFAULT 0,
  ADD COLUMN IF NOT EXISTS iswx INT DEFAULT 0;
CREATE TABLE IF NOT EXISTS syscompany (id INT PRIMARY KEY, companycode VARCHAR(20) NOT NULL);
CREATE TABLE IF NOT EXISTS defstore (cid INT NOT NULL, id INT NOT NULL, name VARCHAR(60), PRIMARY KEY (id));
ALTER TABLE defstore ADD COLUMN IF NOT EXISTS phone VARCHAR(30), ADD COLUMN IF NOT EXISTS address VARCHAR(200),
  ADD COLUMN IF NOT EXISTS mapurl VARCHAR(300), ADD COLUMN IF NOT EXISTS latitude VARCHAR(20), ADD COLUMN IF NOT EXISTS longitude VARCHAR(20);

CREATE TABLE wxvip (cid INT PRIMARY KEY, vipuseintro TEXT, vipcntintro TEXT, vipstoreintro TEXT, address VARCHAR(200),
  addrurl VARCHAR(300), tel VARCHAR(30), isshowcard INT, image1_path VARCHAR(200), image2_path VARCHAR(200), vipcolor VARCHAR(20),
  ghid VARCHAR(64), welcome VARCHAR(500), signscore INT);
CREATE TABLE wxvipmenu (cid INT, sortid INT, menuname VARCHAR(30), url VARCHAR(200), icon VARCHAR(60), PRIMARY KEY (cid, sortid));
CREATE TABLE wxvipevent (id INT AUTO_INCREMENT PRIMARY KEY, openid VARCHAR(64), fromid VARCHAR(64), createtime BIGINT,
  event VARCHAR(30), eventkey VARCHAR(100), ticket VARCHAR(200), latitude VARCHAR(20), longitude VARCHAR(20), addtime DATETIME);
CREATE TABLE wxvipvcode (id INT AUTO_INCREMENT PRIMARY KEY, cid INT, openid VARCHAR(64), mobil VARCHAR(30), vcode VARCHAR(10), createtime DATETIME);
CREATE TABLE wxvipmsg (id INT AUTO_INCREMENT PRIMARY KEY, vipid INT, title VARCHAR(100), content TEXT, msgdate DATETIME);
-- stored-value movements (top-up, adjustment, spend) and purchases with their points
CREATE TABLE vipamountlog (id INT AUTO_INCREMENT PRIMARY KEY, vipid INT, billdate DATETIME, billno VARCHAR(30),
  addamt DECIMAL(14,2) DEFAULT 0, adjamt DECIMAL(14,2) DEFAULT 0, useamt DECIMAL(14,2) DEFAULT 0);
CREATE TABLE vipretail (id INT AUTO_INCREMENT PRIMARY KEY, vipid INT, billdate DATETIME, billno VARCHAR(30), storeid INT,
  famount DECIMAL(14,2), score INT);
CREATE TABLE wxvipsign (vipid INT, signdate DATE, score INT, PRIMARY KEY (vipid, signdate));
CREATE TABLE wxgift (id INT PRIMARY KEY, cid INT, title VARCHAR(100), content VARCHAR(500), begindate DATE, enddate DATE);
CREATE TABLE wxvipgift (id INT AUTO_INCREMENT PRIMARY KEY, vipid INT, giftid INT, isuse INT DEFAULT 0, createtime DATETIME,
  UNIQUE KEY wxvipgift_one (vipid, giftid));
-- bookable services / exchange items / points-to-stored-value offers, and the members' requests for them
-- (status 1 open, 2 finished; an exchange in status 4 waits for the member's review of the delivery)
CREATE TABLE wxorder (id INT PRIMARY KEY, cid INT, itemname VARCHAR(100), remark VARCHAR(500), enddate DATE);
CREATE TABLE wxviporder (id INT AUTO_INCREMENT PRIMARY KEY, masterid INT, vipid INT, vipname VARCHAR(100), mobil VARCHAR(30),
  billdate DATE, storeid INT, remark VARCHAR(500), status INT DEFAULT 1);
CREATE TABLE wxexg (id INT PRIMARY KEY, cid INT, itemname VARCHAR(100), score INT, enddate DATE);
CREATE TABLE wxvipexg (id INT AUTO_INCREMENT PRIMARY KEY, masterid INT, vipid INT, vipname VARCHAR(100), mobil VARCHAR(30),
  address VARCHAR(200), remark VARCHAR(500), review VARCHAR(500), score INT, status INT DEFAULT 1);
CREATE TABLE wxexgcash (id INT PRIMARY KEY, cid INT, itemname VARCHAR(100), maxcnt INT, scale INT);
CREATE TABLE wxvipexgcash (id INT AUTO_INCREMENT PRIMARY KEY, masterid INT, vipid INT, score INT, amount DECIMAL(14,2), createtime DATETIME);
CREATE TABLE busfund (id INT PRIMARY KEY, title VARCHAR(100));
CREATE TABLE busfunddt (id INT PRIMARY KEY, masterid INT, title VARCHAR(100), content TEXT);
-- parcels of a document table (tableid) row
CREATE TABLE bustraffic (tableid INT, id INT, type VARCHAR(20), no VARCHAR(40), mobil VARCHAR(30), PRIMARY KEY (tableid, id));
-- documents (tid = document type, 327 = a style's pictures) and their lines
CREATE TABLE busdoc (tid INT, id INT, cid INT, billno VARCHAR(30), billdate DATE, remark VARCHAR(200), PRIMARY KEY (tid, id));
CREATE TABLE busdocdt (tid INT, docid INT, styleid INT, clrname VARCHAR(30), sizename VARCHAR(20), sizecol VARCHAR(5), qty INT, famount DECIMAL(14,2));
CREATE TABLE IF NOT EXISTS defstyle (id INT PRIMARY KEY, cid INT NOT NULL, style VARCHAR(50), wsname VARCHAR(100), dprice DECIMAL(14,2));
ALTER TABLE defstyle ADD COLUMN IF NOT EXISTS stylename VARCHAR(60), ADD COLUMN IF NOT EXISTS image1_path VARCHAR(200),
  ADD COLUMN IF NOT EXISTS imgmini VARCHAR(100);

DELIMITER //

CREATE OR REPLACE PROCEDURE WXVipLogin(p_cid INT, p_openid VARCHAR(64), p_mobil VARCHAR(30), p_pass VARCHAR(64))
BEGIN
  DECLARE v_id INT;
  DECLARE v_pass VARCHAR(64);
  IF p_openid IS NOT NULL THEN
    SELECT MAX(id) INTO v_id FROM defvip WHERE cid = p_cid AND openid = p_openid;
  ELSE
    SELECT MAX(id) INTO v_id FROM defvip WHERE cid = p_cid AND mobil = p_mobil;
  END IF;
  IF v_id IS NULL THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '无效：VIP不存在！'; END IF;
  SELECT vippswd INTO v_pass FROM defvip WHERE id = v_id;
  IF p_openid IS NULL AND NOT IFNULL(v_pass = p_pass, FALSE) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '无效：密码错误！';
  END IF;
  SELECT v.id ID, c.companycode CompanyCode, v.vipno VipNo, v.innno InnNo, v.vipname VipName, v.mobil Mobil, v.openid OpenId
    FROM defvip v LEFT JOIN syscompany c ON c.id = v.cid WHERE v.id = v_id;
END //

CREATE OR REPLACE PROCEDURE WXVip_Get(p_cid INT)
BEGIN
  SELECT vipuseintro VipUseIntro, vipcntintro VipCntIntro, vipstoreintro VipStoreIntro, address Address, addrurl AddrUrl,
         tel Tel, isshowcard IsShowCard, image1_path Image1_Path, image2_path Image2_Path, vipcolor VipColor
    FROM wxvip WHERE cid = p_cid;
  SELECT sortid SortId, menuname MenuName, url Url, icon Icon FROM wxvipmenu WHERE cid = p_cid ORDER BY sortid;
  SELECT name StoreName, phone Phone, address Address, mapurl Url, latitude Latitude, longitude Longitude
    FROM defstore WHERE cid = p_cid ORDER BY id;
END //

-- counters of the menus: 1 points, 2 stored value, 3 and 102 unused coupons, 12 and 103 messages of the last 30 days
CREATE OR REPLACE PROCEDURE WXVipCount(p_vipid INT)
BEGIN
  DECLARE v_gifts INT;
  DECLARE v_msgs INT;
  SELECT COUNT(*) INTO v_gifts FROM wxvipgift WHERE vipid = p_vipid AND isuse = 0;
  SELECT COUNT(*) INTO v_msgs FROM wxvipmsg WHERE vipid = p_vipid AND msgdate > NOW() - INTERVAL 30 DAY;
  SELECT 1 sortid, CAST(score AS CHAR) cnt FROM defvip WHERE id = p_vipid
  UNION ALL SELECT 2, CAST(amount AS CHAR) FROM defvip WHERE id = p_vipid
  UNION ALL SELECT 3, v_gifts UNION ALL SELECT 102, v_gifts UNION ALL SELECT 12, v_msgs UNION ALL SELECT 103, v_msgs;
END //

-- an official-account message: kept (a position replaces the member's earlier one); a subscription is answered
-- with the welcome text of the company whose account (ghid) it came to, as the passive reply
CREATE OR REPLACE PROCEDURE WXVIPEvent_ADD(p_xml TEXT)
BEGIN
  DECLARE v_open VARCHAR(64) DEFAULT ExtractValue(p_xml, '/T/OPENID');
  DECLARE v_from VARCHAR(64) DEFAULT ExtractValue(p_xml, '/T/FROMID');
  DECLARE v_event VARCHAR(30) DEFAULT ExtractValue(p_xml, '/T/EVENT');
  DECLARE v_lat VARCHAR(20) DEFAULT NULLIF(ExtractValue(p_xml, '/T/LATITUDE'), '');
  DECLARE v_welcome VARCHAR(500);
  IF v_lat IS NOT NULL THEN
    UPDATE wxvipevent SET latitude = NULL, longitude = NULL WHERE openid = v_open;
  END IF;
  INSERT INTO wxvipevent (openid, fromid, createtime, event, eventkey, ticket, latitude, longitude, addtime)
  VALUES (v_open, v_from, ExtractValue(p_xml, '/T/CREATETIME'), v_event, ExtractValue(p_xml, '/T/EVENTKEY'),
          ExtractValue(p_xml, '/T/TICKET'), v_lat, NULLIF(ExtractValue(p_xml, '/T/LONGITUDE'), ''), NOW());
  UPDATE defvip SET iswx = IF(v_event = 'unsubscribe', 0, 1) WHERE openid = v_open AND v_event IN ('subscribe', 'unsubscribe');
  IF v_event = 'subscribe' THEN
    SELECT MAX(welcome) INTO v_welcome FROM wxvip WHERE ghid = v_from;
    SELECT CONCAT('<xml><ToUserName><![CDATA[', v_open, ']]></ToUserName><FromUserName><![CDATA[', v_from,
      ']]></FromUserName><CreateTime>', UNIX_TIMESTAMP(), '</CreateTime><MsgType><![CDATA[text]]></MsgType><Content><![CDATA[',
      v_welcome, ']]></Content></xml>') reply;
  ELSE
    SELECT '' reply;
  END IF;
END //

-- the SMS code for a registration (valid 10 minutes)
CREATE OR REPLACE PROCEDURE WXVipVCode(p_cid INT, p_openid VARCHAR(64), p_mobil VARCHAR(30))
BEGIN
  DECLARE v_code VARCHAR(6) DEFAULT LPAD(FLOOR(RAND() * 1000000), 6, '0');
  IF p_mobil NOT REGEXP '^1[0-9]{10}$' THEN
    SELECT '无效：手机号码不正确！';
  ELSEIF EXISTS (SELECT 1 FROM defvip WHERE cid = p_cid AND mobil = p_mobil AND openid IS NOT NULL AND openid <> IFNULL(p_openid, '')) THEN
    SELECT '无效：该手机号已绑定其他微信！';
  ELSE
    INSERT INTO wxvipvcode (cid, openid, mobil, vcode, createtime) VALUES (p_cid, p_openid, p_mobil, v_code, NOW());
    SELECT v_code;
  END IF;
END //

-- registration: a known mobile gets the WeChat user bound, a new one a member with the default password
-- ('802ADDB5511E8B4F' is Func.Encrypt("123456"))
CREATE OR REPLACE PROCEDURE WXVipReg2(p_cid INT, p_openid VARCHAR(64), p_mobil VARCHAR(30), p_vcode VARCHAR(10),
  p_vipname VARCHAR(100), p_birthday VARCHAR(20))
BEGIN
  DECLARE v_id INT;
  IF NOT EXISTS (SELECT 1 FROM wxvipvcode WHERE cid = p_cid AND mobil = p_mobil AND vcode = p_vcode
                   AND createtime > NOW() - INTERVAL 10 MINUTE) THEN
    SELECT '无效：短信验证码不正确或已过期！';
  ELSE
    DELETE FROM wxvipvcode WHERE cid = p_cid AND mobil = p_mobil;
    SELECT MAX(id) INTO v_id FROM defvip WHERE cid = p_cid AND mobil = p_mobil;
    IF v_id IS NULL THEN
      SELECT IFNULL(MAX(id), 0) + 1 INTO v_id FROM defvip;
      INSERT INTO defvip (id, cid, vipno, innno, vipname, mobil, birthday, vippswd, amount, score)
      VALUES (v_id, p_cid, CONCAT('V', LPAD(v_id, 6, '0')), v_id, p_vipname, p_mobil, NULLIF(p_birthday, ''), '802ADDB5511E8B4F', 0, 0);
    END IF;
    UPDATE defvip SET openid = p_openid, iswx = 1 WHERE id = v_id;
    SELECT '';
  END IF;
END //

CREATE OR REPLACE PROCEDURE WXVipChagneInfo(p_id INT, p_name VARCHAR(100), p_birthday VARCHAR(20), p_sex VARCHAR(2),
  p_address VARCHAR(200), p_cardno VARCHAR(50))
BEGIN
  IF IFNULL(p_name, '') = '' THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '无效：姓名不能为空！'; END IF;
  UPDATE defvip SET vipname = p_name, birthday = NULLIF(p_birthday, ''), sex = NULLIF(p_sex, ''), address = p_address,
    cardno = p_cardno WHERE id = p_id;
END //

CREATE OR REPLACE PROCEDURE WXVipChangePswd(p_id INT, p_orig VARCHAR(64), p_dest VARCHAR(64))
BEGIN
  UPDATE defvip SET vippswd = p_dest WHERE id = p_id AND vippswd = p_orig;
  IF ROW_COUNT() = 0 THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '无效：原密码不正确！'; END IF;
END //

-- the daily sign-in: the company's sign-in points, once a day ('' when done)
CREATE OR REPLACE PROCEDURE WXVipSign_Add(p_vipid INT)
BEGIN
  DECLARE v_score INT;
  IF EXISTS (SELECT 1 FROM wxvipsign WHERE vipid = p_vipid AND signdate = CURDATE()) THEN
    SELECT '今天已经签到过了！';
  ELSE
    SELECT IFNULL(MAX(w.signscore), 0) INTO v_score FROM defvip v JOIN wxvip w ON w.cid = v.cid WHERE v.id = p_vipid;
    INSERT INTO wxvipsign (vipid, signdate, score) VALUES (p_vipid, CURDATE(), v_score);
    UPDATE defvip SET score = score + v_score WHERE id = p_vipid;
    SELECT '';
  END IF;
END //

CREATE OR REPLACE PROCEDURE WXVipLink_Get(p_cid INT, p_mobil VARCHAR(30))
BEGIN
  SELECT CONCAT(IFNULL(c.companycode, v.cid), ' ', v.vipno) title, CONCAT('积分：', v.score, '　储值：', v.amount) body
    FROM defvip v LEFT JOIN syscompany c ON c.id = v.cid WHERE v.mobil = p_mobil ORDER BY v.cid <> p_cid, v.cid;
END //

CREATE OR REPLACE PROCEDURE WXVipMsg_Get(p_vipid INT)
BEGIN
  SELECT title, content, msgdate FROM wxvipmsg WHERE vipid = p_vipid ORDER BY msgdate DESC;
END //

-- coupons: 0 to claim (valid, not yet claimed), 1 claimed and unused, 2 used or expired
CREATE OR REPLACE PROCEDURE WXVipGift_Get(p_vipid INT, p_isuse INT)
BEGIN
  IF p_isuse = 0 THEN
    SELECT g.title, g.content, CONCAT(g.begindate, ' 至 ', g.enddate) validity,
           CONCAT('<a href="VipGift.aspx?GiftId=', g.id, '">立即领取</a>') note
      FROM wxgift g JOIN defvip v ON v.cid = g.cid AND v.id = p_vipid
     WHERE CURDATE() BETWEEN g.begindate AND g.enddate
       AND NOT EXISTS (SELECT 1 FROM wxvipgift x WHERE x.vipid = p_vipid AND x.giftid = g.id) ORDER BY g.id;
  ELSE
    SELECT g.title, g.content, CONCAT(g.begindate, ' 至 ', g.enddate), IF(x.isuse = 1, '已使用', IF(g.enddate < CURDATE(), '已过期', '未使用'))
      FROM wxvipgift x JOIN wxgift g ON g.id = x.giftid
     WHERE x.vipid = p_vipid AND (x.isuse = 1 OR g.enddate < CURDATE()) = (p_isuse = 2) ORDER BY x.id;
  END IF;
END //

CREATE OR REPLACE PROCEDURE WXVipGift_Add(p_vipid INT, p_giftid INT)
BEGIN
  IF NOT EXISTS (SELECT 1 FROM wxgift g JOIN defvip v ON v.cid = g.cid WHERE v.id = p_vipid AND g.id = p_giftid
                   AND CURDATE() BETWEEN g.begindate AND g.enddate) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '无效：优惠券不存在或已过期！';
  END IF;
  IF EXISTS (SELECT 1 FROM wxvipgift WHERE vipid = p_vipid AND giftid = p_giftid) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '无效：您已领取过该优惠券！';
  END IF;
  INSERT INTO wxvipgift (vipid, giftid, isuse, createtime) VALUES (p_vipid, p_giftid, 0, NOW());
END //

-- stored value: the balance and the year's top-ups and spending; the month's movements
CREATE OR REPLACE PROCEDURE WXVipAmount_Get(p_vipid INT, p_year INT, p_month INT)
BEGIN
  SELECT v.amount, IFNULL(SUM(l.addamt), 0) addamt, IFNULL(SUM(l.useamt), 0) useamt
    FROM defvip v LEFT JOIN vipamountlog l ON l.vipid = v.id AND YEAR(l.billdate) = p_year WHERE v.id = p_vipid GROUP BY v.amount;
  SELECT DATE_FORMAT(billdate, '%m-%d'), billno, addamt, adjamt, useamt FROM vipamountlog
   WHERE vipid = p_vipid AND YEAR(billdate) = p_year AND MONTH(billdate) = p_month ORDER BY billdate, id;
END //

-- purchases: the year's spending, its points and the sign-in points; the month's purchases
CREATE OR REPLACE PROCEDURE WXVipRetail_Get(p_vipid INT, p_year INT, p_month INT)
BEGIN
  SELECT IFNULL(SUM(famount), 0) famount, IFNULL(SUM(score), 0) score,
         (SELECT IFNULL(SUM(score), 0) FROM wxvipsign WHERE vipid = p_vipid AND YEAR(signdate) = p_year) signscore
    FROM vipretail WHERE vipid = p_vipid AND YEAR(billdate) = p_year;
  SELECT DATE_FORMAT(r.billdate, '%m-%d'), r.billno, s.name, r.famount, r.score
    FROM vipretail r JOIN defvip v ON v.id = r.vipid LEFT JOIN defstore s ON s.cid = v.cid AND s.id = r.storeid
   WHERE r.vipid = p_vipid AND YEAR(r.billdate) = p_year AND MONTH(r.billdate) = p_month ORDER BY r.billdate, r.id;
END //

-- bookings: 0 the services open for booking, 1 mine (open), 2 finished
CREATE OR REPLACE PROCEDURE WXVipOrder_Get(p_vipid INT, p_isuse INT)
BEGIN
  IF p_isuse = 0 THEN
    SELECT o.id, o.itemname FROM wxorder o JOIN defvip v ON v.cid = o.cid AND v.id = p_vipid
     WHERE IFNULL(o.enddate, CURDATE()) >= CURDATE() ORDER BY o.id;
  ELSE
    SELECT x.id, CONCAT(o.itemname, ' ', x.billdate) FROM wxviporder x JOIN wxorder o ON o.id = x.masterid
     WHERE x.vipid = p_vipid AND x.status = p_isuse ORDER BY x.id;
  END IF;
END //

-- a service (IsUse 0: its name, note and the stores to book at) or the member's booking (name, note, still editable)
CREATE OR REPLACE PROCEDURE WXVipOrderDt_Get(p_id INT, p_isuse INT, p_vipid INT)
BEGIN
  IF p_isuse = 0 THEN
    SELECT itemname, remark, 1 editable FROM wxorder WHERE id = p_id;
    SELECT s.id, s.name FROM defstore s JOIN wxorder o ON o.cid = s.cid WHERE o.id = p_id ORDER BY s.id;
  ELSE
    SELECT o.itemname, x.remark, x.status = 1 editable FROM wxviporder x JOIN wxorder o ON o.id = x.masterid WHERE x.id = p_id AND x.vipid = p_vipid;
    SELECT x.billdate, s.name FROM wxviporder x JOIN defvip v ON v.id = x.vipid
      LEFT JOIN defstore s ON s.cid = v.cid AND s.id = x.storeid WHERE x.id = p_id AND x.vipid = p_vipid;
  END IF;
END //

CREATE OR REPLACE PROCEDURE WXVipOrder_Add(p_masterid INT, p_vipid INT, p_vipname VARCHAR(100), p_mobil VARCHAR(30),
  p_billdate VARCHAR(20), p_storeid VARCHAR(10), p_remark VARCHAR(500))
BEGIN
  IF NOT EXISTS (SELECT 1 FROM wxorder o JOIN defvip v ON v.cid = o.cid WHERE o.id = p_masterid AND v.id = p_vipid) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '无效：预约项目不存在！';
  END IF;
  IF IFNULL(STR_TO_DATE(p_billdate, '%Y-%m-%d'), '2000-01-01') < CURDATE() THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '无效：预约日期不正确！';
  END IF;
  INSERT INTO wxviporder (masterid, vipid, vipname, mobil, billdate, storeid, remark, status)
  VALUES (p_masterid, p_vipid, p_vipname, p_mobil, STR_TO_DATE(p_billdate, '%Y-%m-%d'), NULLIF(p_storeid, ''), p_remark, 1);
END //

CREATE OR REPLACE PROCEDURE WXVipOrder_Edt(p_id INT, p_remark VARCHAR(500), p_vipid INT)
BEGIN
  UPDATE wxviporder SET remark = p_remark WHERE id = p_id AND vipid = p_vipid AND status = 1;
  IF ROW_COUNT() = 0 THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '无效：预约已结束，不能修改！'; END IF;
END //

CREATE OR REPLACE PROCEDURE WXVipOrder_Del(p_id INT, p_vipid INT)
BEGIN
  DELETE FROM wxviporder WHERE id = p_id AND vipid = p_vipid AND status = 1;
  IF ROW_COUNT() = 0 THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '无效：预约已结束，不能取消！'; END IF;
END //

-- exchanges: 0 the items (with the points they cost), 1 my open requests, 2 finished
CREATE OR REPLACE PROCEDURE WXVipExg_Get(p_vipid INT, p_isuse INT)
BEGIN
  IF p_isuse = 0 THEN
    SELECT e.id, CONCAT(e.itemname, '（', e.score, '积分）') FROM wxexg e JOIN defvip v ON v.cid = e.cid AND v.id = p_vipid
     WHERE IFNULL(e.enddate, CURDATE()) >= CURDATE() ORDER BY e.id;
  ELSE
    SELECT x.id, e.itemname FROM wxvipexg x JOIN wxexg e ON e.id = x.masterid
     WHERE x.vipid = p_vipid AND (x.status = 2) = (p_isuse = 2) ORDER BY x.id;
  END IF;
END //

-- an item (IsUse 0) or the member's request: name, note (the review once delivered), editable, status
CREATE OR REPLACE PROCEDURE WXVipExgDt_Get(p_id INT, p_isuse INT, p_vipid INT)
BEGIN
  IF p_isuse = 0 THEN
    SELECT CONCAT(itemname, '（', score, '积分）'), '', 1, 0 FROM wxexg WHERE id = p_id;
  ELSE
    SELECT e.itemname, IF(x.status = 4, x.review, x.remark), x.status <> 2, x.status FROM wxvipexg x JOIN wxexg e ON e.id = x.masterid WHERE x.id = p_id AND x.vipid = p_vipid;
  END IF;
END //

CREATE OR REPLACE PROCEDURE WXVipExg_Add(p_masterid INT, p_vipid INT, p_vipname VARCHAR(100), p_mobil VARCHAR(30),
  p_address VARCHAR(200), p_remark VARCHAR(500))
BEGIN
  DECLARE v_score INT;
  SELECT MAX(e.score) INTO v_score FROM wxexg e JOIN defvip v ON v.cid = e.cid WHERE e.id = p_masterid AND v.id = p_vipid;
  IF v_score IS NULL THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '无效：兑换项目不存在！'; END IF;
  UPDATE defvip SET score = score - v_score WHERE id = p_vipid AND score >= v_score;
  IF ROW_COUNT() = 0 THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '无效：积分不足！'; END IF;
  INSERT INTO wxvipexg (masterid, vipid, vipname, mobil, address, remark, score, status)
  VALUES (p_masterid, p_vipid, p_vipname, p_mobil, p_address, p_remark, v_score, 1);
END //

-- the member's note, or (status 4) the review of the delivery, which finishes the exchange
CREATE OR REPLACE PROCEDURE WXVipExg_Edt(p_id INT, p_remark VARCHAR(500), p_tag VARCHAR(20), p_vipid INT)
BEGIN
  UPDATE wxvipexg SET remark = IF(status = 4, remark, p_remark), review = IF(status = 4, p_remark, review),
    status = IF(status = 4, 2, status) WHERE id = p_id AND vipid = p_vipid AND status <> 2;
  IF ROW_COUNT() = 0 THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '无效：兑换已结束，不能修改！'; END IF;
END //

-- withdrawing an open request gives the points back
CREATE OR REPLACE PROCEDURE WXVipExg_Del(p_id INT, p_vipid INT)
BEGIN
  DECLARE v_vip INT;
  DECLARE v_score INT;
  SELECT MAX(vipid), MAX(score) INTO v_vip, v_score FROM wxvipexg WHERE id = p_id AND vipid = p_vipid AND status = 1;
  IF v_vip IS NULL THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '无效：兑换已处理，不能删除！'; END IF;
  DELETE FROM wxvipexg WHERE id = p_id;
  UPDATE defvip SET score = score + v_score WHERE id = v_vip;
END //

-- points to stored value: 0 the offers (MAXCNT = the points needed, TOTLECOUNT = the member's), 1 my conversions
CREATE OR REPLACE PROCEDURE WXVipExgCash_Get(p_vipid INT, p_isuse INT)
BEGIN
  IF p_isuse = 0 THEN
    SELECT e.id, CONCAT(e.itemname, '（', e.scale, '积分=1元，满', e.maxcnt, '积分可转）'), e.maxcnt MAXCNT, v.score TOTLECOUNT
      FROM wxexgcash e JOIN defvip v ON v.cid = e.cid AND v.id = p_vipid ORDER BY e.id;
  ELSE
    SELECT x.id, CONCAT(DATE_FORMAT(x.createtime, '%Y-%m-%d'), ' ', x.score, '积分→', x.amount, '元'), 0 MAXCNT, 0 TOTLECOUNT
      FROM wxvipexgcash x WHERE x.vipid = p_vipid ORDER BY x.id;
  END IF;
END //

CREATE OR REPLACE PROCEDURE WXVipExgCashDt_Get(p_id INT, p_isuse INT, p_vipid INT)
BEGIN
  IF p_isuse = 0 THEN
    SELECT e.itemname, v.score TOTLECOUNT, e.scale SCALE FROM wxexgcash e JOIN defvip v ON v.id = p_vipid WHERE e.id = p_id;
  ELSE
    SELECT CONCAT(e.itemname, '：', x.score, '积分→', x.amount, '元'), x.score TOTLECOUNT, e.scale SCALE
      FROM wxvipexgcash x JOIN wxexgcash e ON e.id = x.masterid WHERE x.id = p_id AND x.vipid = p_vipid;
  END IF;
END //

-- converts p_zhjf points (at least the offer's minimum, at most the member's) into stored value at the offer's scale
CREATE OR REPLACE PROCEDURE WXVipExgCash_Add(p_masterid INT, p_vipid INT, p_mincnt VARCHAR(10), p_zhjf VARCHAR(10), p_dhjf VARCHAR(10))
BEGIN
  DECLARE v_scale INT;
  DECLARE v_min INT;
  DECLARE v_pts INT DEFAULT CAST(p_zhjf AS SIGNED);
  DECLARE v_amt DECIMAL(14,2);
  SELECT MAX(scale), MAX(maxcnt) INTO v_scale, v_min FROM wxexgcash e JOIN defvip v ON v.cid = e.cid WHERE e.id = p_masterid AND v.id = p_vipid;
  IF v_scale IS NULL THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '无效：兑换项目不存在！'; END IF;
  IF v_pts < v_min OR v_pts <= 0 THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '无效：转换积分低于起兑积分！'; END IF;
  SET v_amt = ROUND(v_pts / v_scale, 2);
  UPDATE defvip SET score = score - v_pts, amount = amount + v_amt WHERE id = p_vipid AND score >= v_pts;
  IF ROW_COUNT() = 0 THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '无效：积分不足！'; END IF;
  INSERT INTO wxvipexgcash (masterid, vipid, score, amount, createtime) VALUES (p_masterid, p_vipid, v_pts, v_amt, NOW());
  INSERT INTO vipamountlog (vipid, billdate, billno, adjamt) VALUES (p_vipid, NOW(), CONCAT('JF', LAST_INSERT_ID()), v_amt);
END //

CREATE OR REPLACE PROCEDURE BusFund_Get(p_id INT, p_dtid INT)
BEGIN
  SELECT title FROM busfund WHERE id = p_id;
  IF p_dtid > 0 THEN
    SELECT content FROM busfunddt WHERE id = p_dtid AND masterid = p_id;
  ELSE
    SELECT id, title FROM busfunddt WHERE masterid = p_id ORDER BY id;
  END IF;
END //

CREATE OR REPLACE PROCEDURE GetTraffic(p_tableid INT, p_id INT)
BEGIN
  IF NOT EXISTS (SELECT 1 FROM bustraffic WHERE tableid = p_tableid AND id = p_id) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '无效：没有物流信息！';
  END IF;
  SELECT type, no, mobil FROM bustraffic WHERE tableid = p_tableid AND id = p_id;
END //

-- a document's header as key/val rows; the company's code row carries the document key (sysparm 3603)
CREATE OR REPLACE PROCEDURE GetDocHead(p_tid INT, p_id INT)
BEGIN
  SELECT '单号' `key`, billno val, 1 n FROM busdoc WHERE tid = p_tid AND id = p_id
  UNION ALL SELECT '日期', DATE_FORMAT(billdate, '%Y-%m-%d'), 2 FROM busdoc WHERE tid = p_tid AND id = p_id
  UNION ALL SELECT c.companycode, p.parmvalue, 3 FROM busdoc d JOIN syscompany c ON c.id = d.cid
    JOIN sysparm p ON p.cid = d.cid AND p.parmcode = '3603' WHERE d.tid = p_tid AND d.id = p_id ORDER BY n;
END //

CREATE OR REPLACE PROCEDURE GetDocFoot(p_tid INT, p_id INT)
BEGIN
  SELECT '合计' `key`, CONCAT(SUM(qty), ' 件 ', SUM(qty * famount), ' 元') val FROM busdocdt WHERE tid = p_tid AND docid = p_id
  UNION ALL SELECT '备注', remark FROM busdoc WHERE tid = p_tid AND id = p_id;
END //

CREATE OR REPLACE PROCEDURE GetDocSku(p_tid INT, p_id INT)
BEGIN
  CALL GetDocHead(p_tid, p_id);
  SELECT s.id styleid, s.style, s.stylename, SUM(d.qty) qty, SUM(d.qty * d.famount) famount, s.image1_path, s.imgmini imgMini
    FROM busdocdt d JOIN defstyle s ON s.id = d.styleid WHERE d.tid = p_tid AND d.docid = p_id GROUP BY s.id ORDER BY s.id;
  SELECT styleid, clrname, sizename, famount, qty FROM busdocdt WHERE tid = p_tid AND docid = p_id ORDER BY styleid, clrname, sizecol;
  CALL GetDocFoot(p_tid, p_id);
END //

-- the colour x size matrix: one column per size slot (sizecol c1..c6)
CREATE OR REPLACE PROCEDURE GetDocStyle(p_tid INT, p_id INT)
BEGIN
  CALL GetDocHead(p_tid, p_id);
  SELECT s.id styleid, CONCAT(s.style, ' ', s.stylename) stylememo, SUM(d.qty * d.famount) famount, s.image1_path, s.imgmini imgMini
    FROM busdocdt d JOIN defstyle s ON s.id = d.styleid WHERE d.tid = p_tid AND d.docid = p_id GROUP BY s.id ORDER BY s.id;
  SELECT DISTINCT styleid, sizename, sizecol FROM busdocdt WHERE tid = p_tid AND docid = p_id ORDER BY styleid, sizecol;
  SELECT styleid, clrname, SUM(IF(sizecol = 'c1', qty, 0)) c1, SUM(IF(sizecol = 'c2', qty, 0)) c2, SUM(IF(sizecol = 'c3', qty, 0)) c3,
         SUM(IF(sizecol = 'c4', qty, 0)) c4, SUM(IF(sizecol = 'c5', qty, 0)) c5, SUM(IF(sizecol = 'c6', qty, 0)) c6
    FROM busdocdt WHERE tid = p_tid AND docid = p_id GROUP BY styleid, clrname ORDER BY styleid, clrname;
  CALL GetDocFoot(p_tid, p_id);
END //

-- a style's pictures (tid 327, id = style id); the header is the style's company code row
CREATE OR REPLACE PROCEDURE GetDocImg(p_tid INT, p_id INT)
BEGIN
  SELECT s.style `key`, s.stylename val FROM defstyle s WHERE s.id = p_id
  UNION ALL SELECT c.companycode, p.parmvalue FROM defstyle s JOIN syscompany c ON c.id = s.cid
    JOIN sysparm p ON p.cid = s.cid AND p.parmcode = '3603' WHERE s.id = p_id;
  SELECT image1_path img FROM defstyle WHERE id = p_id AND image1_path IS NOT NULL;
END //

DELIMITER ;

-- sample company 1: the member card, its menus and its stores' places; member 1 (13800000001, password 123456, WeChat o_sample1)
-- with a card in company 2 too, stored value, purchases, points, messages, coupons, bookings and exchange items
INSERT IGNORE INTO syscompany (id, companycode) VALUES (2, '1002'), (3, '100003');
INSERT IGNORE INTO sysparm (cid, parmcode, parmvalue) VALUES (1, '3600', 'wx-sample-app1'), (1, '3601', 'wx-sample-secret1'),
  (1, '3602', 'https://sms.example.com/sms/send?account=c1'), (3, '3603', 'doc-key-3');
INSERT INTO wxvip VALUES (1, '凭会员卡享受会员价。', '消费1元积1分。', '全国门店通用。', '人民路1号', 'https://map.example.com/?q=1',
  '020-88888888', 1, NULL, NULL, '255,255,255', 'gh_sample1', '欢迎关注！', 5);
INSERT INTO wxvipmenu VALUES (1, 1, '积分', 'VipRetail.aspx', 'menu.png'), (1, 2, '储值', 'VipAmount.aspx', 'menu.png'),
  (1, 3, '优惠券', 'VipGift.aspx', 'menu.png'), (1, 11, '个人资料', 'VipInfo.aspx', 'menu.png'), (1, 12, '我的消息', 'VipMsg.aspx', 'menu.png'),
  (1, 13, '关联会员卡', 'VipLink.aspx', 'menu.png'), (1, 21, '预约服务', 'VipOrder.aspx', 'menu.png'), (1, 22, '积分兑换', 'VipExg.aspx', 'menu.png'),
  (1, 23, '积分转储值', 'VipExgCash.aspx', 'menu.png'), (1, 31, '附近门店', 'VipStore.aspx', 'menu.png'), (1, 32, '会员须知', 'VipMemo.aspx', 'menu.png'),
  (1, 101, '会员卡', 'VipIndex.aspx', 'menu.png'), (1, 102, '优惠券', 'VipGift.aspx', 'menu.png'), (1, 103, '消息', 'VipMsg.aspx', 'menu.png'),
  (1, 108, '签到', 'VipSign.aspx', 'menu.png');
INSERT IGNORE INTO defstore (cid, id, name) VALUES (1, 1, '旗舰店'), (1, 2, '东门店');
UPDATE defstore SET phone = CONCAT('020-8000000', id), address = CONCAT('门店地址', id), mapurl = CONCAT('https://map.example.com/?s=', id),
  latitude = ELT(id, '23.1291', '23.1200'), longitude = ELT(id, '113.2644', '113.3000') WHERE cid = 1 AND id <= 2;
UPDATE defvip SET openid = 'o_sample1', vippswd = '802ADDB5511E8B4F', innno = '1', birthday = '1990-05-01', sex = 1,
  address = '人民路2号', amount = 300.50, score = 500, iswx = 1 WHERE id = 1;
INSERT IGNORE INTO defvip (id, cid, vipno, vipname, mobil, innno, amount, score) VALUES (9001, 2, 'B000001', '张三', '13800000001', '9001', 10, 20);
INSERT INTO vipamountlog (vipid, billdate, billno, addamt, adjamt, useamt) VALUES
  (1, DATE_FORMAT(NOW(), '%Y-%m-01 09:00'), 'CZ0001', 200.50, 0, 0), (1, DATE_FORMAT(NOW(), '%Y-%m-01 10:00'), 'XF0001', 0, 0.25, 50.75);
INSERT INTO vipretail (vipid, billdate, billno, storeid, famount, score) VALUES
  (1, DATE_FORMAT(NOW(), '%Y-%m-01 10:00'), 'XF0001', 1, 50.75, 50), (1, DATE_FORMAT(NOW(), '%Y-%m-01 11:00'), 'XF0002', 2, 19.90, 19);
INSERT INTO wxvipmsg (vipid, title, content, msgdate) VALUES (1, '积分到账', '您的消费积分已到账。', NOW());
INSERT INTO wxgift VALUES (1, 1, '满100减10', '单笔满100元可用', '2020-01-01', '2099-12-31'), (2, 1, '生日券', '生日当月可用', '2020-01-01', '2099-12-31');
INSERT INTO wxorder VALUES (1, 1, '免费量体', '到店量体裁衣', NULL);
INSERT INTO wxexg VALUES (1, 1, '帆布袋', 100, NULL);
INSERT INTO wxexgcash VALUES (1, 1, '积分转储值', 100, 100);
INSERT INTO busfund VALUES (1, '公交补贴通知');
INSERT INTO busfunddt VALUES (1, 1, '十二月补贴发放', '十二月补贴已发放到卡。'), (2, 1, '补贴申领说明', '凭工作证到服务台申领。');
INSERT INTO bustraffic VALUES (1, 1, 'SFEXPRESS', 'SF1234567890', '13800000001');
-- company 3 (code 100003, document key doc-key-3): a document with one style in two sizes
INSERT IGNORE INTO defstyle (id, cid, style, stylename, image1_path) VALUES (901, 3, 'ST901', '衬衫', '/100003/DefStyle/st901.jpg');
INSERT INTO busdoc VALUES (1, 1, 3, 'PD0001', '2026-12-01', '样例单据');
INSERT INTO busdocdt VALUES (1, 1, 901, '白色', 'M', 'c1', 2, 99.00), (1, 1, 901, '白色', 'L', 'c2', 1, 99.00);
