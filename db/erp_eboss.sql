-- ebossapi.aspx (004): the DRP data exchange. Every procedure receives the request object as JSON text and reads
-- it with JSON_VALUE/JSON_TABLE; the company is the one whose companycode is the request's "appid".
-- Documents of all kinds share drpdoc (kind in billtype), their lines drpdocdt, codes drpdocms, a receipt's
-- payments drpdocpay and sales staff drpdocemp. Documents added through the API are drafts (not submitted).

-- names of the codes of a kind (buyertype, providetype, storetype, storeflag, area, city, province, district, viptype)
CREATE TABLE IF NOT EXISTS deftype (cid INT, typekind VARCHAR(20), typecode VARCHAR(20), typename VARCHAR(50),
  PRIMARY KEY (cid, typekind, typecode));
CREATE TABLE IF NOT EXISTS defdep (id INT AUTO_INCREMENT PRIMARY KEY, cid INT, dep VARCHAR(20), depname VARCHAR(50),
  pdepid INT, empid INT, assid INT, createtime DATETIME, modifytime DATETIME);
CREATE TABLE IF NOT EXISTS defemp (id INT PRIMARY KEY, cid INT NOT NULL, mobil VARCHAR(30), empname VARCHAR(60));
ALTER TABLE defemp ADD COLUMN IF NOT EXISTS emp VARCHAR(20), ADD COLUMN IF NOT EXISTS depid INT, ADD COLUMN IF NOT EXISTS buyerid INT,
  ADD COLUMN IF NOT EXISTS storeid INT, ADD COLUMN IF NOT EXISTS duty VARCHAR(20), ADD COLUMN IF NOT EXISTS birthday DATE,
  ADD COLUMN IF NOT EXISTS sex VARCHAR(2), ADD COLUMN IF NOT EXISTS issaler TINYINT(1) DEFAULT 0,
  ADD COLUMN IF NOT EXISTS isgm TINYINT(1) DEFAULT 0, ADD COLUMN IF NOT EXISTS adddate DATE, ADD COLUMN IF NOT EXISTS turndate DATE,
  ADD COLUMN IF NOT EXISTS isleft TINYINT(1) DEFAULT 0, ADD COLUMN IF NOT EXISTS post VARCHAR(20),
  ADD COLUMN IF NOT EXISTS remark VARCHAR(200), ADD COLUMN IF NOT EXISTS createtime DATETIME, ADD COLUMN IF NOT EXISTS modifytime DATETIME;
CREATE TABLE IF NOT EXISTS defbuyer (id INT AUTO_INCREMENT PRIMARY KEY, cid INT, buyer VARCHAR(20), buyername VARCHAR(50),
  orgtype VARCHAR(20), fullname VARCHAR(100), buyertype VARCHAR(20), pbuyerid INT, remark VARCHAR(200),
  createtime DATETIME, modifytime DATETIME);
CREATE TABLE IF NOT EXISTS defprovide (id INT AUTO_INCREMENT PRIMARY KEY, cid INT, provide VARCHAR(20),
  providename VARCHAR(50), providetype VARCHAR(20), address VARCHAR(200), phone VARCHAR(30), linkman VARCHAR(30),
  remark VARCHAR(200), createtime DATETIME, modifytime DATETIME);
CREATE TABLE IF NOT EXISTS defstore (cid INT NOT NULL, id INT NOT NULL, name VARCHAR(60), PRIMARY KEY (id));
ALTER TABLE defstore ADD COLUMN IF NOT EXISTS store VARCHAR(20), ADD COLUMN IF NOT EXISTS buyerid INT,
  ADD COLUMN IF NOT EXISTS storetype VARCHAR(20), ADD COLUMN IF NOT EXISTS storeflag VARCHAR(20),
  ADD COLUMN IF NOT EXISTS area VARCHAR(20), ADD COLUMN IF NOT EXISTS city VARCHAR(20), ADD COLUMN IF NOT EXISTS province VARCHAR(20),
  ADD COLUMN IF NOT EXISTS district VARCHAR(20), ADD COLUMN IF NOT EXISTS depid INT, ADD COLUMN IF NOT EXISTS address VARCHAR(200),
  ADD COLUMN IF NOT EXISTS phone VARCHAR(30), ADD COLUMN IF NOT EXISTS linkman VARCHAR(30), ADD COLUMN IF NOT EXISTS remark VARCHAR(200),
  ADD COLUMN IF NOT EXISTS createtime DATETIME, ADD COLUMN IF NOT EXISTS modifytime DATETIME;
CREATE TABLE IF NOT EXISTS defpaytype (id INT AUTO_INCREMENT PRIMARY KEY, cid INT, paytype VARCHAR(20),
  paytypename VARCHAR(50), isacc TINYINT(1) DEFAULT 0, ispos TINYINT(1) DEFAULT 0, isinn TINYINT(1) DEFAULT 0,
  iscount TINYINT(1) DEFAULT 0, isbonus TINYINT(1) DEFAULT 0, isret TINYINT(1) DEFAULT 0, issystem TINYINT(1) DEFAULT 0,
  extcode VARCHAR(20), createtime DATETIME, modifytime DATETIME);
CREATE TABLE IF NOT EXISTS deffeetype (id INT AUTO_INCREMENT PRIMARY KEY, cid INT, feetype VARCHAR(20),
  feetypename VARCHAR(50), isadd TINYINT(1) DEFAULT 0, ismin TINYINT(1) DEFAULT 0, issystem TINYINT(1) DEFAULT 0,
  feetypegrp VARCHAR(20), createtime DATETIME, modifytime DATETIME);
CREATE TABLE IF NOT EXISTS defstyle (id INT PRIMARY KEY, cid INT NOT NULL, style VARCHAR(50), wsname VARCHAR(100), dprice DECIMAL(14,2));
ALTER TABLE defstyle ADD COLUMN IF NOT EXISTS stylename VARCHAR(60), ADD COLUMN IF NOT EXISTS serialno VARCHAR(20),
  ADD COLUMN IF NOT EXISTS provideid INT, ADD COLUMN IF NOT EXISTS attrib1 VARCHAR(20), ADD COLUMN IF NOT EXISTS attrib2 VARCHAR(20),
  ADD COLUMN IF NOT EXISTS attrib3 VARCHAR(20), ADD COLUMN IF NOT EXISTS attrib4 VARCHAR(20), ADD COLUMN IF NOT EXISTS attrib5 VARCHAR(20),
  ADD COLUMN IF NOT EXISTS attrib6 VARCHAR(20), ADD COLUMN IF NOT EXISTS attrib7 VARCHAR(20), ADD COLUMN IF NOT EXISTS attrib8 VARCHAR(20),
  ADD COLUMN IF NOT EXISTS attrib9 VARCHAR(20), ADD COLUMN IF NOT EXISTS dprice2 DECIMAL(14,2), ADD COLUMN IF NOT EXISTS unit VARCHAR(10),
  ADD COLUMN IF NOT EXISTS marketdate DATE, ADD COLUMN IF NOT EXISTS styletypename VARCHAR(20),
  ADD COLUMN IF NOT EXISTS sizegname VARCHAR(20), ADD COLUMN IF NOT EXISTS fob DECIMAL(14,2), ADD COLUMN IF NOT EXISTS purprice DECIMAL(14,2),
  ADD COLUMN IF NOT EXISTS remark VARCHAR(200), ADD COLUMN IF NOT EXISTS nostock TINYINT(1) DEFAULT 0,
  ADD COLUMN IF NOT EXISTS isms TINYINT(1) DEFAULT 0, ADD COLUMN IF NOT EXISTS isdel TINYINT(1) DEFAULT 0,
  ADD COLUMN IF NOT EXISTS createid VARCHAR(20), ADD COLUMN IF NOT EXISTS modifyid VARCHAR(20), ADD COLUMN IF NOT EXISTS createtime DATETIME,
  ADD COLUMN IF NOT EXISTS modifytime DATETIME;
CREATE TABLE IF NOT EXISTS defsku (id INT AUTO_INCREMENT PRIMARY KEY, cid INT, styleid INT, sku VARCHAR(50),
  clrcode VARCHAR(20), clrname VARCHAR(20), sizecode VARCHAR(20), sizename VARCHAR(20), skuout VARCHAR(50),
  UNIQUE KEY defsku_sku (cid, sku));
CREATE TABLE IF NOT EXISTS deffob (cid INT, styleid INT, buyerid INT, fob DECIMAL(14,2), PRIMARY KEY (styleid, buyerid));

CREATE TABLE IF NOT EXISTS defvip (id INT PRIMARY KEY, cid INT NOT NULL, vipno VARCHAR(50) NOT NULL, vipname VARCHAR(100),
  mobil VARCHAR(30));
ALTER TABLE defvip ADD COLUMN IF NOT EXISTS discount DECIMAL(6,2) DEFAULT 1, ADD COLUMN IF NOT EXISTS viptype VARCHAR(20),
  ADD COLUMN IF NOT EXISTS storeid INT, ADD COLUMN IF NOT EXISTS vipfrom VARCHAR(20), ADD COLUMN IF NOT EXISTS sex INT,
  ADD COLUMN IF NOT EXISTS cardno VARCHAR(50), ADD COLUMN IF NOT EXISTS birthday DATE, ADD COLUMN IF NOT EXISTS adddate DATE,
  ADD COLUMN IF NOT EXISTS validdate DATE, ADD COLUMN IF NOT EXISTS phone VARCHAR(30), ADD COLUMN IF NOT EXISTS email VARCHAR(100),
  ADD COLUMN IF NOT EXISTS post VARCHAR(20), ADD COLUMN IF NOT EXISTS address VARCHAR(200), ADD COLUMN IF NOT EXISTS empid INT,
  ADD COLUMN IF NOT EXISTS canretail TINYINT(1) DEFAULT 1, ADD COLUMN IF NOT EXISTS canbatch TINYINT(1) DEFAULT 0,
  ADD COLUMN IF NOT EXISTS freeze TINYINT(1) DEFAULT 0, ADD COLUMN IF NOT EXISTS totlecost DECIMAL(14,2) DEFAULT 0,
  ADD COLUMN IF NOT EXISTS totlecount DECIMAL(14,2) DEFAULT 0, ADD COLUMN IF NOT EXISTS totlecountadd DECIMAL(14,2) DEFAULT 0,
  ADD COLUMN IF NOT EXISTS totleamount DECIMAL(14,2) DEFAULT 0, ADD COLUMN IF NOT EXISTS createtime DATETIME,
  ADD COLUMN IF NOT EXISTS modifytime DATETIME;
-- points ledger, member-type changes, voucher batches and single vouchers
CREATE TABLE IF NOT EXISTS vipcount (id INT AUTO_INCREMENT PRIMARY KEY, cid INT, masterid VARCHAR(50), billdate DATE,
  vipid INT, counttype VARCHAR(20), fcost DECIMAL(14,2), fscale DECIMAL(8,4), fcount DECIMAL(14,2), famount DECIMAL(14,2),
  remark VARCHAR(200), retailno VARCHAR(50), submiter VARCHAR(50), submitdate DATETIME);
CREATE TABLE IF NOT EXISTS vipadjlog (id INT AUTO_INCREMENT PRIMARY KEY, cid INT, vipid INT, origviptype VARCHAR(20),
  destviptype VARCHAR(20), retailno VARCHAR(50), createtime DATETIME);
CREATE TABLE IF NOT EXISTS defgift (id INT AUTO_INCREMENT PRIMARY KEY, cid INT, masterid VARCHAR(50), amount DECIMAL(14,2),
  qty INT, receiver VARCHAR(50), billdate INT, dateend INT, mindis DECIMAL(6,2), remark VARCHAR(200), mincnt DECIMAL(14,2),
  minfamt DECIMAL(14,2), status INT DEFAULT 0, isdel TINYINT(1) DEFAULT 0, createid VARCHAR(20), modifyid VARCHAR(20),
  createtime DATETIME, modifytime DATETIME);
CREATE TABLE IF NOT EXISTS defgiftdt (id INT AUTO_INCREMENT PRIMARY KEY, cid INT, giftid INT, docno VARCHAR(50),
  innno VARCHAR(50), amount DECIMAL(14,2), vipid INT, retail VARCHAR(50), locked TINYINT(1) DEFAULT 0,
  isdel TINYINT(1) DEFAULT 0, createid VARCHAR(20), createdate DATETIME, memo VARCHAR(200), UNIQUE KEY defgiftdt_docno (cid, docno));

-- stock by store and article, and the stock an outside system reports
CREATE TABLE IF NOT EXISTS stock (cid INT, storeid INT, skuid INT, qty INT DEFAULT 0, qtyout INT DEFAULT 0,
  qtyin INT DEFAULT 0, PRIMARY KEY (storeid, skuid));
CREATE TABLE IF NOT EXISTS stockext (cid INT, store VARCHAR(20), sku VARCHAR(50), qty INT, synctime DATETIME,
  PRIMARY KEY (cid, store, sku));

-- the generic APIs a company registers (APIFunc.Request, the new protocol)
CREATE TABLE IF NOT EXISTS sysapi (cid INT NOT NULL, api VARCHAR(64) NOT NULL, proc VARCHAR(64) NOT NULL, ntables INT NOT NULL,
  PRIMARY KEY (cid, api));

CREATE TABLE IF NOT EXISTS drpdoc (id INT AUTO_INCREMENT PRIMARY KEY, cid INT NOT NULL, billtype VARCHAR(20) NOT NULL,
  masterid VARCHAR(50) NOT NULL, billdate DATE, dateout DATE, datein DATE, doctype VARCHAR(20), saletype VARCHAR(20),
  salrettype VARCHAR(20), trantype VARCHAR(20), pandtype VARCHAR(20), adjtype VARCHAR(20), purtype VARCHAR(20),
  purrettype VARCHAR(20), distype VARCHAR(20), bespeak VARCHAR(50), plan VARCHAR(50), refno VARCHAR(50), storeid INT,
  origid INT, destid INT, provideid INT, buyerid INT, vipid INT, feetypeid INT, paytypeid INT, origpaytypeid INT,
  empid INT, depid INT, qty INT DEFAULT 0, amount DECIMAL(14,2) DEFAULT 0, famount DECIMAL(14,2) DEFAULT 0,
  orderamount DECIMAL(14,2) DEFAULT 0, postfee DECIMAL(14,2) DEFAULT 0, remark VARCHAR(200), diffremark VARCHAR(200),
  diffremarkin VARCHAR(200), trafficremark VARCHAR(200), traffic VARCHAR(50), trafficno VARCHAR(50),
  status VARCHAR(10) DEFAULT '0', picked VARCHAR(10), statusret VARCHAR(10), isanti TINYINT(1) DEFAULT 0,
  isbatch TINYINT(1) DEFAULT 0, orgno VARCHAR(50), emps VARCHAR(200), code VARCHAR(50), antino VARCHAR(50),
  createtime DATETIME, modifytime DATETIME, submiter VARCHAR(50), submitdate DATETIME, chargeer VARCHAR(50),
  chargedate DATETIME, accepter VARCHAR(50), acceptdate DATETIME, UNIQUE KEY drpdoc_masterid (cid, billtype, masterid));
-- qtydoc: a stock-take's book quantity; qtydone: counted (stock-take), shipped (out notice) or received (in notice)
CREATE TABLE IF NOT EXISTS drpdocdt (id INT AUTO_INCREMENT PRIMARY KEY, masterid INT NOT NULL, skuid INT NOT NULL,
  qty INT DEFAULT 0, qtydoc INT DEFAULT 0, qtydone INT DEFAULT 0, dprice DECIMAL(14,2) DEFAULT 0,
  fprice DECIMAL(14,2) DEFAULT 0, cost DECIMAL(14,2) DEFAULT 0, fob DECIMAL(14,2) DEFAULT 0, status VARCHAR(10),
  remark VARCHAR(200), createtime DATETIME);
CREATE TABLE IF NOT EXISTS drpdocms (id INT AUTO_INCREMENT PRIMARY KEY, masterid INT NOT NULL, skuid INT,
  mastercode VARCHAR(100), mastercode2 VARCHAR(100), createtime DATETIME);
CREATE TABLE IF NOT EXISTS drpdocpay (id INT AUTO_INCREMENT PRIMARY KEY, masterid INT NOT NULL, paytypeid INT,
  amount DECIMAL(14,2), docno VARCHAR(50));
CREATE TABLE IF NOT EXISTS drpdocemp (id INT AUTO_INCREMENT PRIMARY KEY, masterid INT NOT NULL, empid INT,
  discount DECIMAL(6,2));

DELIMITER //

CREATE OR REPLACE FUNCTION jv(p LONGTEXT, k VARCHAR(64)) RETURNS VARCHAR(4000) DETERMINISTIC
  RETURN JSON_VALUE(p, CONCAT('$.', k)) //
CREATE OR REPLACE FUNCTION jb(p LONGTEXT, k VARCHAR(64)) RETURNS INT DETERMINISTIC
  RETURN IF(JSON_VALUE(p, CONCAT('$.', k)) IN ('true', '1'), 1, 0) //

-- the company of an appid (its companycode)
CREATE OR REPLACE FUNCTION apicid(p_appid VARCHAR(50)) RETURNS INT READS SQL DATA
BEGIN
  DECLARE v INT DEFAULT (SELECT MIN(id) FROM syscompany WHERE companycode = p_appid);
  IF v IS NULL THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '无效的appid';
  END IF;
  RETURN v;
END //

-- the id of a code of a kind (null for no code); an unknown code is an error
CREATE OR REPLACE FUNCTION defid(c INT, k VARCHAR(10), v VARCHAR(100)) RETURNS INT READS SQL DATA
BEGIN
  DECLARE i INT;
  DECLARE m VARCHAR(200);
  IF IFNULL(v, '') = '' THEN RETURN NULL; END IF;
  SET i = CASE k
    WHEN 'style' THEN (SELECT MIN(id) FROM defstyle WHERE cid = c AND style = v)
    WHEN 'sku' THEN (SELECT MIN(id) FROM defsku WHERE cid = c AND sku = v)
    WHEN 'vip' THEN (SELECT MIN(id) FROM defvip WHERE cid = c AND vipno = v)
    WHEN 'dep' THEN (SELECT MIN(id) FROM defdep WHERE cid = c AND dep = v)
    WHEN 'emp' THEN (SELECT MIN(id) FROM defemp WHERE cid = c AND emp = v)
    WHEN 'buyer' THEN (SELECT MIN(id) FROM defbuyer WHERE cid = c AND buyer = v)
    WHEN 'provide' THEN (SELECT MIN(id) FROM defprovide WHERE cid = c AND provide = v)
    WHEN 'store' THEN (SELECT MIN(id) FROM defstore WHERE cid = c AND store = v)
    WHEN 'paytype' THEN (SELECT MIN(id) FROM defpaytype WHERE cid = c AND paytype = v)
    WHEN 'feetype' THEN (SELECT MIN(id) FROM deffeetype WHERE cid = c AND feetype = v) END;
  IF i IS NULL THEN
    SET m = CONCAT('无效的', k, ': ', v);
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = m;
  END IF;
  RETURN i;
END //

-- the code (n = 0) or name (n = 1) of an id of a kind
CREATE OR REPLACE FUNCTION defcode(c INT, k VARCHAR(10), i INT, n INT) RETURNS VARCHAR(100) READS SQL DATA
  RETURN CASE k
    WHEN 'style' THEN (SELECT IF(n = 1, stylename, style) FROM defstyle WHERE id = i)
    WHEN 'vip' THEN (SELECT IF(n = 1, vipname, vipno) FROM defvip WHERE id = i)
    WHEN 'dep' THEN (SELECT IF(n = 1, depname, dep) FROM defdep WHERE id = i)
    WHEN 'emp' THEN (SELECT IF(n = 1, empname, emp) FROM defemp WHERE id = i)
    WHEN 'buyer' THEN (SELECT IF(n = 1, buyername, buyer) FROM defbuyer WHERE id = i)
    WHEN 'provide' THEN (SELECT IF(n = 1, providename, provide) FROM defprovide WHERE id = i)
    WHEN 'store' THEN (SELECT IF(n = 1, name, store) FROM defstore WHERE cid = c AND id = i)
    WHEN 'paytype' THEN (SELECT IF(n = 1, paytypename, paytype) FROM defpaytype WHERE id = i)
    WHEN 'feetype' THEN (SELECT IF(n = 1, feetypename, feetype) FROM deffeetype WHERE id = i) END //

CREATE OR REPLACE FUNCTION typename(c INT, k VARCHAR(20), v VARCHAR(20)) RETURNS VARCHAR(50) READS SQL DATA
  RETURN (SELECT typename FROM deftype WHERE cid = c AND typekind = k AND typecode = v) //

DELIMITER ;

CREATE OR REPLACE VIEW drpdocv AS SELECT d.id, d.cid, d.billtype, d.masterid, CAST(d.billdate AS CHAR) billdate,
  CAST(d.dateout AS CHAR) dateout, CAST(d.datein AS CHAR) datein, d.doctype, d.saletype, d.salrettype, d.trantype,
  d.pandtype, d.adjtype, d.purtype, d.purrettype, d.distype, d.bespeak, d.plan, d.refno,
  defcode(d.cid, 'store', d.storeid, 0) store, defcode(d.cid, 'store', d.storeid, 1) storename,
  defcode(d.cid, 'store', d.origid, 0) orig, defcode(d.cid, 'store', d.origid, 1) origname,
  defcode(d.cid, 'store', d.destid, 0) dest, defcode(d.cid, 'store', d.destid, 1) destname,
  defcode(d.cid, 'provide', d.provideid, 0) provide, defcode(d.cid, 'provide', d.provideid, 1) providename,
  defcode(d.cid, 'buyer', d.buyerid, 0) buyer, defcode(d.cid, 'buyer', d.buyerid, 1) buyername,
  defcode(d.cid, 'vip', d.vipid, 0) vipno, defcode(d.cid, 'vip', d.vipid, 1) vipname, (SELECT mobil FROM defvip WHERE id = d.vipid) mobil,
  defcode(d.cid, 'feetype', d.feetypeid, 0) feetype, defcode(d.cid, 'feetype', d.feetypeid, 1) feetypename,
  defcode(d.cid, 'paytype', d.paytypeid, 0) paytype, defcode(d.cid, 'paytype', d.paytypeid, 1) paytypename,
  defcode(d.cid, 'paytype', d.origpaytypeid, 0) origpaytype, defcode(d.cid, 'paytype', d.origpaytypeid, 1) origpaytypename,
  defcode(d.cid, 'emp', d.empid, 0) emp, defcode(d.cid, 'emp', d.empid, 1) empname,
  defcode(d.cid, 'dep', d.depid, 0) dep, defcode(d.cid, 'dep', d.depid, 1) depname,
  d.qty, d.amount, d.amount ramount, d.famount, d.orderamount, d.postfee,
  (SELECT SUM(qtydone) FROM drpdocdt WHERE masterid = d.id) qtyout, (SELECT SUM(qtydone) FROM drpdocdt WHERE masterid = d.id) qtyin,
  (SELECT SUM(qtydone * dprice) FROM drpdocdt WHERE masterid = d.id) amountout,
  (SELECT SUM(qtydone * dprice) FROM drpdocdt WHERE masterid = d.id) amountin,
  d.remark, d.diffremark, d.diffremarkin, d.trafficremark, d.traffic, d.trafficno, d.status, d.picked, d.statusret,
  d.isanti, d.isbatch, d.orgno, d.emps, d.code, d.antino, d.createtime, d.modifytime, d.submiter, d.submitdate,
  d.chargeer, d.chargedate, d.accepter, d.acceptdate
FROM drpdoc d;

-- a document line; x1 is the article's colour
CREATE OR REPLACE VIEW drpdocdtv AS SELECT t.id, t.masterid, s.sku, y.style, y.stylename, s.clrname x1, t.qty,
  t.qtydoc, t.qtydone qtypand, t.qtydone qtyout, t.qtydone qtyin, t.dprice, t.dprice rprice, t.fprice,
  t.qty * t.dprice amount, t.qty * t.dprice ramount, t.qty * t.fprice famount, t.qtydoc * t.dprice amountdoc,
  t.qtydone * t.dprice amountpand, t.qtydone * t.dprice amountout, t.qtydone * t.dprice amountin, t.cost, t.fob,
  t.status, t.remark, t.createtime
FROM drpdocdt t JOIN defsku s ON s.id = t.skuid JOIN defstyle y ON y.id = s.styleid;

DELIMITER //

-- J1 catalogue: styles (x1 = the supplier's name) and their articles joined on styleid
CREATE OR REPLACE PROCEDURE apistyle_get(p LONGTEXT)
BEGIN
  DECLARE c INT DEFAULT apicid(jv(p, 'appid'));
  DECLARE v VARCHAR(50) DEFAULT jv(p, 'style');
  SELECT defcode(c, 'provide', y.provideid, 1) x1, y.id, y.style, y.stylename, y.serialno,
    defcode(c, 'provide', y.provideid, 0) provide, y.attrib1, y.attrib2, y.attrib3, y.attrib4, y.attrib5, y.attrib6, y.attrib7,
    y.attrib8, y.attrib9, y.dprice, y.dprice2, y.unit, CAST(y.marketdate AS CHAR) marketdate, y.createtime, y.modifytime,
    y.createid, y.modifyid, y.styletypename, y.sizegname, y.fob, y.purprice, y.remark, y.nostock, y.isms, y.isdel
  FROM defstyle y WHERE y.cid = c AND (v IS NULL OR y.style = v) ORDER BY y.id;
  SELECT s.styleid, s.sku, s.clrcode, s.clrname, s.sizecode, s.sizename, s.skuout
  FROM defsku s JOIN defstyle y ON y.id = s.styleid WHERE y.cid = c AND (v IS NULL OR y.style = v) ORDER BY s.id;
END //

CREATE OR REPLACE PROCEDURE apisku_add(p LONGTEXT)
BEGIN
  DECLARE c INT DEFAULT apicid(jv(p, 'appid'));
  DECLARE i INT DEFAULT defid(c, 'style', jv(p, 'style'));
  IF i IS NULL THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '缺少款号';
  END IF;
  INSERT INTO defsku (cid, styleid, sku, clrcode, clrname, sizecode, sizename, skuout)
  SELECT c, i, j.sku, j.clrcode, j.clrname, j.sizecode, j.sizename, j.skuout FROM JSON_TABLE(p, '$.skus[*]' COLUMNS (
    sku VARCHAR(50) PATH '$.sku', clrcode VARCHAR(20) PATH '$.clrcode', clrname VARCHAR(20) PATH '$.clrname',
    sizecode VARCHAR(20) PATH '$.sizecode', sizename VARCHAR(20) PATH '$.sizename', skuout VARCHAR(50) PATH '$.skuout')) j;
END //

CREATE OR REPLACE PROCEDURE apistyle_add(p LONGTEXT)
BEGIN
  DECLARE c INT DEFAULT apicid(jv(p, 'appid'));
  DECLARE EXIT HANDLER FOR SQLEXCEPTION BEGIN ROLLBACK; RESIGNAL; END;
  IF jv(p, 'style') IS NULL OR EXISTS (SELECT 1 FROM defstyle WHERE cid = c AND style = jv(p, 'style')) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '款号为空或已存在';
  END IF;
  START TRANSACTION;
  INSERT INTO defstyle (id, cid, style, stylename, serialno, provideid, attrib1, attrib2, attrib3, dprice, dprice2, unit,
    marketdate, styletypename, sizegname, fob, purprice, remark, nostock, isms, createid, createtime, modifytime)
  SELECT IFNULL(MAX(id), 0) + 1, c, jv(p, 'style'), jv(p, 'stylename'), jv(p, 'serialno'), defid(c, 'provide', jv(p, 'provide')), jv(p, 'attrib1'),
    jv(p, 'attrib2'), jv(p, 'attrib3'), jv(p, 'dprice'), jv(p, 'dprice2'), jv(p, 'unit'), jv(p, 'marketdate'),
    jv(p, 'styletypename'), jv(p, 'sizegname'), jv(p, 'fob'), jv(p, 'purprice'), jv(p, 'remark'), jb(p, 'nostock'),
    jb(p, 'isms'), jv(p, 'createid'), NOW(), NOW() FROM defstyle;
  CALL apisku_add(p);
  COMMIT;
END //

-- J2 the update of seven kinds; the kind is the method's second-last part, the row the company's one of the request's
-- code; each field of the kind's request class that the request holds is written (a code as its id), the others stay
CREATE OR REPLACE PROCEDURE api_update(p LONGTEXT)
BEGIN
  DECLARE c INT DEFAULT apicid(jv(p, 'appid'));
  DECLARE k VARCHAR(20) DEFAULT SUBSTRING_INDEX(SUBSTRING_INDEX(jv(p, 'method'), '.', -2), '.', 1);
  DECLARE i INT DEFAULT defid(c, k, jv(p, IF(k = 'vip', 'vipno', k)));
  DECLARE t VARCHAR(20);
  IF i IS NULL THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '缺少编号';
  END IF;
  CASE k
    WHEN 'style' THEN UPDATE defstyle SET stylename = IFNULL(jv(p, 'stylename'), stylename),
      serialno = IFNULL(jv(p, 'serialno'), serialno), provideid = IFNULL(defid(c, 'provide', jv(p, 'provide')), provideid),
      attrib1 = IFNULL(jv(p, 'attrib1'), attrib1), attrib2 = IFNULL(jv(p, 'attrib2'), attrib2),
      attrib3 = IFNULL(jv(p, 'attrib3'), attrib3), attrib4 = IFNULL(jv(p, 'attrib4'), attrib4),
      attrib5 = IFNULL(jv(p, 'attrib5'), attrib5), attrib6 = IFNULL(jv(p, 'attrib6'), attrib6),
      attrib7 = IFNULL(jv(p, 'attrib7'), attrib7), attrib8 = IFNULL(jv(p, 'attrib8'), attrib8),
      attrib9 = IFNULL(jv(p, 'attrib9'), attrib9), dprice = IFNULL(jv(p, 'dprice'), dprice),
      dprice2 = IFNULL(jv(p, 'dprice2'), dprice2), unit = IFNULL(jv(p, 'unit'), unit),
      marketdate = IFNULL(jv(p, 'marketdate'), marketdate), styletypename = IFNULL(jv(p, 'styletypename'), styletypename),
      sizegname = IFNULL(jv(p, 'sizegname'), sizegname), fob = IFNULL(jv(p, 'fob'), fob),
      purprice = IFNULL(jv(p, 'purprice'), purprice), remark = IFNULL(jv(p, 'remark'), remark),
      nostock = IFNULL(jv(p, 'nostock') IN ('true', '1'), nostock), isms = IFNULL(jv(p, 'isms') IN ('true', '1'), isms),
      isdel = IFNULL(jv(p, 'isdel') IN ('true', '1'), isdel), createid = IFNULL(jv(p, 'createid'), createid),
      modifyid = IFNULL(jv(p, 'modifyid'), modifyid), modifytime = NOW() WHERE cid = c AND id = i;
    WHEN 'vip' THEN
      SELECT viptype INTO t FROM defvip WHERE cid = c AND id = i;
      IF jv(p, 'viptype') <> IFNULL(t, '') THEN
        INSERT INTO vipadjlog (cid, vipid, origviptype, destviptype, createtime) VALUES (c, i, t, jv(p, 'viptype'), NOW());
      END IF;
      UPDATE defvip SET vipname = IFNULL(jv(p, 'vipname'), vipname), mobil = IFNULL(jv(p, 'mobil'), mobil),
        viptype = IFNULL(jv(p, 'viptype'), viptype), discount = IFNULL(jv(p, 'discount'), discount),
        storeid = IFNULL(defid(c, 'store', jv(p, 'store')), storeid), vipfrom = IFNULL(jv(p, 'vipfrom'), vipfrom),
        sex = IFNULL(jv(p, 'sex'), sex), cardno = IFNULL(jv(p, 'cardno'), cardno), birthday = IFNULL(jv(p, 'birthday'), birthday),
        adddate = IFNULL(jv(p, 'adddate'), adddate), validdate = IFNULL(jv(p, 'validdate'), validdate),
        phone = IFNULL(jv(p, 'phone'), phone), email = IFNULL(jv(p, 'email'), email), post = IFNULL(jv(p, 'post'), post),
        address = IFNULL(jv(p, 'address'), address), empid = IFNULL(defid(c, 'emp', jv(p, 'emp')), empid),
        canretail = IFNULL(jv(p, 'canretail') IN ('true', '1'), canretail),
        canbatch = IFNULL(jv(p, 'canbatch') IN ('true', '1'), canbatch), freeze = IFNULL(jv(p, 'freeze') IN ('true', '1'), freeze),
        totlecost = IFNULL(jv(p, 'totlecost'), totlecost), totlecount = IFNULL(jv(p, 'totlecount'), totlecount),
        totlecountadd = IFNULL(jv(p, 'totlecountadd'), totlecountadd), totleamount = IFNULL(jv(p, 'totleamount'), totleamount),
        modifytime = NOW() WHERE cid = c AND id = i;
    WHEN 'dep' THEN UPDATE defdep SET depname = IFNULL(jv(p, 'depname'), depname),
      pdepid = IFNULL(defid(c, 'dep', jv(p, 'pdep')), pdepid), empid = IFNULL(defid(c, 'emp', jv(p, 'emp')), empid),
      assid = IFNULL(defid(c, 'emp', jv(p, 'ass')), assid), modifytime = NOW() WHERE cid = c AND id = i;
    WHEN 'emp' THEN UPDATE defemp SET empname = IFNULL(jv(p, 'empname'), empname), mobil = IFNULL(jv(p, 'mobil'), mobil),
      depid = IFNULL(defid(c, 'dep', jv(p, 'dep')), depid), buyerid = IFNULL(defid(c, 'buyer', jv(p, 'buyer')), buyerid),
      storeid = IFNULL(defid(c, 'store', jv(p, 'store')), storeid), duty = IFNULL(jv(p, 'duty'), duty),
      birthday = IFNULL(jv(p, 'birthday'), birthday), sex = IFNULL(jv(p, 'sex'), sex), adddate = IFNULL(jv(p, 'adddate'), adddate),
      turndate = IFNULL(jv(p, 'turndate'), turndate), post = IFNULL(jv(p, 'post'), post), remark = IFNULL(jv(p, 'remark'), remark),
      issaler = IFNULL(jv(p, 'issaler') IN ('true', '1'), issaler), isgm = IFNULL(jv(p, 'isgm') IN ('true', '1'), isgm),
      isleft = IFNULL(jv(p, 'isleft') IN ('true', '1'), isleft), modifytime = NOW() WHERE cid = c AND id = i;
    WHEN 'buyer' THEN UPDATE defbuyer SET buyername = IFNULL(jv(p, 'buyername'), buyername),
      orgtype = IFNULL(jv(p, 'orgtype'), orgtype), fullname = IFNULL(jv(p, 'fullname'), fullname),
      buyertype = IFNULL(jv(p, 'buyertype'), buyertype), pbuyerid = IFNULL(defid(c, 'buyer', jv(p, 'pbuyer')), pbuyerid),
      remark = IFNULL(jv(p, 'remark'), remark), modifytime = NOW() WHERE cid = c AND id = i;
    WHEN 'provide' THEN UPDATE defprovide SET providename = IFNULL(jv(p, 'providename'), providename),
      providetype = IFNULL(jv(p, 'providetype'), providetype), address = IFNULL(jv(p, 'address'), address),
      phone = IFNULL(jv(p, 'phone'), phone), linkman = IFNULL(jv(p, 'linkman'), linkman),
      remark = IFNULL(jv(p, 'remark'), remark), modifytime = NOW() WHERE cid = c AND id = i;
    WHEN 'store' THEN UPDATE defstore SET name = IFNULL(jv(p, 'storename'), name),
      buyerid = IFNULL(defid(c, 'buyer', jv(p, 'buyer')), buyerid), storetype = IFNULL(jv(p, 'storetype'), storetype),
      storeflag = IFNULL(jv(p, 'storeflag'), storeflag), area = IFNULL(jv(p, 'area'), area), city = IFNULL(jv(p, 'city'), city),
      province = IFNULL(jv(p, 'province'), province), district = IFNULL(jv(p, 'district'), district),
      depid = IFNULL(defid(c, 'dep', jv(p, 'dep')), depid), address = IFNULL(jv(p, 'address'), address),
      phone = IFNULL(jv(p, 'phone'), phone), linkman = IFNULL(jv(p, 'linkman'), linkman),
      remark = IFNULL(jv(p, 'remark'), remark), modifytime = NOW() WHERE cid = c AND id = i;
  END CASE;
END //

-- J3 organisation master data
CREATE OR REPLACE PROCEDURE apidep_get(p LONGTEXT)
BEGIN
  DECLARE c INT DEFAULT apicid(jv(p, 'appid'));
  SELECT d.dep, d.depname, defcode(c, 'dep', d.pdepid, 0) pdep, defcode(c, 'dep', d.pdepid, 1) pdepname,
    defcode(c, 'emp', d.empid, 0) emp, defcode(c, 'emp', d.empid, 1) empname, defcode(c, 'emp', d.assid, 0) ass,
    defcode(c, 'emp', d.assid, 1) assname, d.createtime, d.modifytime
  FROM defdep d WHERE d.cid = c ORDER BY d.dep;
END //

CREATE OR REPLACE PROCEDURE apiemp_get(p LONGTEXT)
BEGIN
  DECLARE c INT DEFAULT apicid(jv(p, 'appid'));
  SELECT e.emp, e.empname, defcode(c, 'dep', e.depid, 0) dep, defcode(c, 'dep', e.depid, 1) depname,
    defcode(c, 'buyer', e.buyerid, 0) buyer, defcode(c, 'buyer', e.buyerid, 1) buyername, defcode(c, 'store', e.storeid, 0) store,
    defcode(c, 'store', e.storeid, 1) storename, e.duty, CAST(e.birthday AS CHAR) birthday, e.sex, e.issaler, e.isgm,
    CAST(e.adddate AS CHAR) adddate, CAST(e.turndate AS CHAR) turndate, e.isleft, e.mobil, e.post, e.remark,
    e.createtime, e.modifytime
  FROM defemp e WHERE e.cid = c ORDER BY e.emp;
END //

CREATE OR REPLACE PROCEDURE apibuyer_get(p LONGTEXT)
BEGIN
  DECLARE c INT DEFAULT apicid(jv(p, 'appid'));
  SELECT b.buyer, b.buyername, b.orgtype, b.fullname, b.buyertype, typename(c, 'buyertype', b.buyertype) buyertypename,
    defcode(c, 'buyer', b.pbuyerid, 0) pbuyer, defcode(c, 'buyer', b.pbuyerid, 1) pbuyername, b.remark, b.createtime, b.modifytime
  FROM defbuyer b WHERE b.cid = c ORDER BY b.buyer;
END //

CREATE OR REPLACE PROCEDURE apiprovide_get(p LONGTEXT)
BEGIN
  DECLARE c INT DEFAULT apicid(jv(p, 'appid'));
  SELECT v.provide, v.providename, v.providetype, typename(c, 'providetype', v.providetype) providetypename, v.address,
    v.phone, v.linkman, v.remark, v.createtime, v.modifytime
  FROM defprovide v WHERE v.cid = c ORDER BY v.provide;
END //

CREATE OR REPLACE PROCEDURE apistore_get(p LONGTEXT)
BEGIN
  DECLARE c INT DEFAULT apicid(jv(p, 'appid'));
  SELECT s.store, s.name storename, defcode(c, 'buyer', s.buyerid, 0) buyer, defcode(c, 'buyer', s.buyerid, 1) buyername,
    s.storetype, typename(c, 'storetype', s.storetype) storetypename, s.storeflag,
    typename(c, 'storeflag', s.storeflag) storeflagname, s.area, typename(c, 'area', s.area) areaname, s.city,
    typename(c, 'city', s.city) cityname, s.address, s.phone, s.linkman, s.remark, s.createtime, s.modifytime,
    s.province, typename(c, 'province', s.province) provincename, s.district,
    typename(c, 'district', s.district) districtname, defcode(c, 'dep', s.depid, 0) dep, defcode(c, 'dep', s.depid, 1) depname
  FROM defstore s WHERE s.cid = c ORDER BY s.store;
END //

CREATE OR REPLACE PROCEDURE apipaytype_get(p LONGTEXT)
BEGIN
  DECLARE c INT DEFAULT apicid(jv(p, 'appid'));
  SELECT paytype, paytypename, isacc, ispos, isinn, iscount, isbonus, isret, issystem, extcode, createtime, modifytime
  FROM defpaytype WHERE cid = c ORDER BY paytype;
END //

CREATE OR REPLACE PROCEDURE apifeetype_get(p LONGTEXT)
BEGIN
  DECLARE c INT DEFAULT apicid(jv(p, 'appid'));
  SELECT feetype, feetypename, isadd, ismin, issystem, feetypegrp, createtime, modifytime
  FROM deffeetype WHERE cid = c ORDER BY feetype;
END //

-- J4 members, points, vouchers
CREATE OR REPLACE PROCEDURE apivip_get(p LONGTEXT)
BEGIN
  DECLARE c INT DEFAULT apicid(jv(p, 'appid'));
  DECLARE v VARCHAR(50) DEFAULT jv(p, 'vipno');
  SELECT m.vipno, m.vipname, m.discount, m.discount expdis, m.viptype, typename(c, 'viptype', m.viptype) viptypename,
    defcode(c, 'store', m.storeid, 0) store, defcode(c, 'store', m.storeid, 1) storename, m.vipfrom, m.sex, m.cardno,
    CAST(m.birthday AS CHAR) birthday, CAST(m.adddate AS CHAR) adddate, CAST(m.validdate AS CHAR) validdate,
    m.totleamount tamount, m.phone, m.mobil, m.email, m.post, m.address, defcode(c, 'emp', m.empid, 0) emp,
    defcode(c, 'emp', m.empid, 1) empname, m.canretail, m.canbatch, m.freeze, m.totlecost, m.totlecount, m.totlecountadd,
    m.totleamount, m.createtime, m.modifytime
  FROM defvip m WHERE m.cid = c AND (v IS NULL OR m.vipno = v) ORDER BY m.id;
END //

CREATE OR REPLACE PROCEDURE apivip_add(p LONGTEXT)
BEGIN
  DECLARE c INT DEFAULT apicid(jv(p, 'appid'));
  IF jv(p, 'vipno') IS NULL OR EXISTS (SELECT 1 FROM defvip WHERE cid = c AND vipno = jv(p, 'vipno')) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '会员号为空或已存在';
  END IF;
  INSERT INTO defvip (id, cid, vipno, vipname, mobil, discount, viptype, storeid, vipfrom, sex, cardno, birthday, adddate,
    validdate, phone, email, post, address, empid, canretail, canbatch, createtime, modifytime)
  SELECT IFNULL(MAX(id), 0) + 1, c, jv(p, 'vipno'), jv(p, 'vipname'), jv(p, 'mobil'), IFNULL(NULLIF(jv(p, 'discount'), 0), 1),
    jv(p, 'viptype'), defid(c, 'store', jv(p, 'store')), jv(p, 'vipfrom'), jv(p, 'sex'), jv(p, 'cardno'), jv(p, 'birthday'),
    IFNULL(jv(p, 'adddate'), CURDATE()), jv(p, 'validdate'), jv(p, 'phone'), jv(p, 'email'), jv(p, 'post'), jv(p, 'address'),
    defid(c, 'emp', jv(p, 'emp')), jb(p, 'canretail'), jb(p, 'canbatch'), NOW(), NOW()
  FROM defvip;
END //

CREATE OR REPLACE PROCEDURE apivip_adjlog_get(p LONGTEXT)
BEGIN
  DECLARE c INT DEFAULT apicid(jv(p, 'appid'));
  SELECT defcode(c, 'vip', l.vipid, 0) vipno, l.origviptype, l.destviptype, l.retailno, l.createtime
  FROM vipadjlog l WHERE l.cid = c ORDER BY l.id;
END //

CREATE OR REPLACE PROCEDURE apicount_get(p LONGTEXT)
BEGIN
  DECLARE c INT DEFAULT apicid(jv(p, 'appid'));
  SELECT n.masterid, CAST(n.billdate AS CHAR) billdate, defcode(c, 'vip', n.vipid, 0) vipno, n.counttype, n.fcost, n.fscale,
    n.fcount, n.famount, n.remark, n.retailno, n.submiter, n.submitdate
  FROM vipcount n WHERE n.cid = c ORDER BY n.id;
END //

-- a points entry: the member's points move by fcount
CREATE OR REPLACE PROCEDURE apicount_add(p LONGTEXT)
BEGIN
  DECLARE c INT DEFAULT apicid(jv(p, 'appid'));
  DECLARE i INT DEFAULT defid(c, 'vip', jv(p, 'vipno'));
  DECLARE EXIT HANDLER FOR SQLEXCEPTION BEGIN ROLLBACK; RESIGNAL; END;
  IF i IS NULL THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '缺少会员号';
  END IF;
  START TRANSACTION;
  INSERT INTO vipcount (cid, masterid, billdate, vipid, counttype, fcost, fscale, fcount, famount, remark, retailno,
    submiter, submitdate)
  VALUES (c, jv(p, 'masterid'), IFNULL(jv(p, 'billdate'), CURDATE()), i, jv(p, 'counttype'), jv(p, 'fcost'),
    jv(p, 'fscale'), jv(p, 'fcount'), jv(p, 'famount'), jv(p, 'remark'), jv(p, 'retailno'), jv(p, 'submiter'), NOW());
  UPDATE defvip SET totlecount = totlecount + jv(p, 'fcount'),
    totlecountadd = totlecountadd + GREATEST(jv(p, 'fcount'), 0), modifytime = NOW() WHERE id = i;
  COMMIT;
END //

-- voucher batches: lefts = vouchers not yet issued
CREATE OR REPLACE PROCEDURE apigift_get(p LONGTEXT)
BEGIN
  DECLARE c INT DEFAULT apicid(jv(p, 'appid'));
  SELECT g.masterid, g.amount, g.qty, g.receiver, g.billdate, g.dateend, g.mindis,
    g.qty - (SELECT COUNT(1) FROM defgiftdt WHERE giftid = g.id) lefts, g.remark, g.mincnt, g.minfamt, g.status,
    g.createtime, g.modifytime, g.createid, g.modifyid, g.isdel
  FROM defgift g WHERE g.cid = c ORDER BY g.id;
END //

CREATE OR REPLACE PROCEDURE apigiftdt_get(p LONGTEXT)
BEGIN
  DECLARE c INT DEFAULT apicid(jv(p, 'appid'));
  SELECT t.docno DocNo, t.innno, g.masterid, t.amount, defcode(c, 'vip', t.vipid, 0) vipno, t.retail, t.locked, t.createid,
    t.createdate, t.memo, t.isdel
  FROM defgiftdt t JOIN defgift g ON g.id = t.giftid WHERE t.cid = c ORDER BY t.id;
END //

-- a voucher of a batch (masterid), for a member; no more than the batch's qty
CREATE OR REPLACE PROCEDURE apigiftdt_add(p LONGTEXT)
BEGIN
  DECLARE c INT DEFAULT apicid(jv(p, 'appid'));
  DECLARE g INT DEFAULT (SELECT MIN(id) FROM defgift WHERE cid = c AND masterid = jv(p, 'masterid') AND isdel = 0);
  IF g IS NULL THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '券批次不存在';
  END IF;
  IF (SELECT COUNT(1) FROM defgiftdt WHERE giftid = g) >= (SELECT qty FROM defgift WHERE id = g) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '券已发完';
  END IF;
  INSERT INTO defgiftdt (cid, giftid, docno, innno, amount, vipid, retail, createid, createdate, memo)
  VALUES (c, g, jv(p, 'docno'), jv(p, 'innno'), IFNULL(NULLIF(jv(p, 'amount'), 0), (SELECT amount FROM defgift WHERE id = g)),
    defid(c, 'vip', jv(p, 'vipno')), jv(p, 'retail'), jv(p, 'createid'), NOW(), jv(p, 'memo'));
END //

-- J5 stock
CREATE OR REPLACE PROCEDURE apistock_get(p LONGTEXT)
BEGIN
  DECLARE c INT DEFAULT apicid(jv(p, 'appid'));
  DECLARE v VARCHAR(20) DEFAULT jv(p, 'store');
  SELECT defcode(c, 'store', k.storeid, 0) store, s.sku, defcode(c, 'style', s.styleid, 0) style, k.qty, k.qtyout, k.qtyin
  FROM stock k JOIN defsku s ON s.id = k.skuid WHERE k.cid = c AND (v IS NULL OR k.storeid = defid(c, 'store', v))
  ORDER BY k.storeid, s.id;
END //

-- the stock an outside system reports: stocks[] of store, sku, qty
CREATE OR REPLACE PROCEDURE apistockext_sync(p LONGTEXT)
BEGIN
  DECLARE c INT DEFAULT apicid(jv(p, 'appid'));
  INSERT INTO stockext (cid, store, sku, qty, synctime)
  SELECT c, j.store, j.sku, j.qty, NOW()
  FROM JSON_TABLE(p, '$.stocks[*]' COLUMNS (store VARCHAR(20) PATH '$.store', sku VARCHAR(50) PATH '$.sku',
    qty INT PATH '$.qty')) j
  WHERE defid(c, 'store', j.store) > 0 AND defid(c, 'sku', j.sku) > 0
  ON DUPLICATE KEY UPDATE qty = VALUES(qty), synctime = NOW();
END //

-- J5-J11 documents of a kind, filtered by masterid and by store (side: the store is the document's orig or dest):
-- headers, lines, codes; a receipt also its payments and staff
CREATE OR REPLACE PROCEDURE apidoc_get(p LONGTEXT, k VARCHAR(20), side VARCHAR(4))
BEGIN
  DECLARE c INT DEFAULT apicid(jv(p, 'appid'));
  DECLARE m VARCHAR(50) DEFAULT jv(p, 'masterid');
  DECLARE v INT DEFAULT defid(c, 'store', jv(p, 'store'));
  CREATE OR REPLACE TEMPORARY TABLE apidocid AS SELECT id FROM drpdoc WHERE cid = c AND billtype = k
    AND (m IS NULL OR masterid = m) AND (v IS NULL OR v = CASE side WHEN 'orig' THEN origid WHEN 'dest' THEN destid ELSE storeid END);
  SELECT d.* FROM drpdocv d JOIN apidocid a ON a.id = d.id ORDER BY d.id;
  SELECT t.* FROM drpdocdtv t JOIN apidocid a ON a.id = t.masterid ORDER BY t.id;
  IF k = 'retail' THEN
    SELECT t.masterid, defcode(c, 'paytype', t.paytypeid, 0) paytype, defcode(c, 'paytype', t.paytypeid, 1) paytypename,
      t.amount, t.docno
    FROM drpdocpay t JOIN apidocid a ON a.id = t.masterid ORDER BY t.id;
  END IF;
  SELECT t.masterid, s.sku, t.mastercode, t.mastercode2, t.createtime
  FROM drpdocms t JOIN defsku s ON s.id = t.skuid JOIN apidocid a ON a.id = t.masterid ORDER BY t.id;
  IF k = 'retail' THEN
    SELECT t.masterid, defcode(c, 'emp', t.empid, 0) emp, defcode(c, 'emp', t.empid, 1) empname, t.discount
    FROM drpdocemp t JOIN apidocid a ON a.id = t.masterid ORDER BY t.id;
  END IF;
  DROP TEMPORARY TABLE apidocid;
END //

-- a new document of a kind with its lines (dts), codes (ms), payments (pays) and staff (empx)
CREATE OR REPLACE PROCEDURE apidoc_add(p LONGTEXT, k VARCHAR(20))
BEGIN
  DECLARE c INT DEFAULT apicid(jv(p, 'appid'));
  DECLARE m VARCHAR(50) DEFAULT jv(p, 'masterid');
  DECLARE i INT;
  DECLARE EXIT HANDLER FOR SQLEXCEPTION BEGIN ROLLBACK; RESIGNAL; END;
  IF m IS NULL OR EXISTS (SELECT 1 FROM drpdoc WHERE cid = c AND billtype = k AND masterid = m) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '单号为空或已存在';
  END IF;
  START TRANSACTION;
  INSERT INTO drpdoc (cid, billtype, masterid, billdate, dateout, datein, saletype, salrettype, trantype, adjtype,
    distype, bespeak, storeid, origid, destid, vipid, empid, depid, postfee, remark, trafficremark, traffic, trafficno,
    isbatch, statusret, orgno, emps, code, createtime, modifytime)
  VALUES (c, k, m, IFNULL(jv(p, 'billdate'), CURDATE()), jv(p, 'dateout'), jv(p, 'datein'), jv(p, 'saletype'),
    jv(p, 'salrettype'), jv(p, 'trantype'), jv(p, 'adjtype'), jv(p, 'distype'), jv(p, 'bespeak'),
    defid(c, 'store', jv(p, 'store')), defid(c, 'store', jv(p, 'orig')), defid(c, 'store', jv(p, 'dest')),
    defid(c, 'vip', jv(p, 'vipno')), defid(c, 'emp', jv(p, 'emp')), defid(c, 'dep', jv(p, 'dep')),
    IFNULL(jv(p, 'postfee'), 0), jv(p, 'remark'), jv(p, 'trafficremark'), jv(p, 'traffic'), jv(p, 'trafficno'),
    jb(p, 'isbatch'), jv(p, 'statusret'), jv(p, 'orgno'), jv(p, 'emps'), jv(p, 'code'), NOW(), NOW());
  SET i = LAST_INSERT_ID();
  INSERT INTO drpdocdt (masterid, skuid, qty, dprice, fprice, cost, status, remark, createtime)
  SELECT i, defid(c, 'sku', j.sku), j.qty, IFNULL(j.dprice, j.rprice), IFNULL(j.fprice, 0), IFNULL(j.cost, 0), j.status,
    j.remark, NOW()
  FROM JSON_TABLE(p, '$.dts[*]' COLUMNS (sku VARCHAR(50) PATH '$.sku', qty INT PATH '$.qty',
    dprice DECIMAL(14,2) PATH '$.dprice', rprice DECIMAL(14,2) PATH '$.rprice', fprice DECIMAL(14,2) PATH '$.fprice',
    cost DECIMAL(14,2) PATH '$.cost', status VARCHAR(10) PATH '$.status', remark VARCHAR(200) PATH '$.remark')) j;
  INSERT INTO drpdocms (masterid, skuid, mastercode, mastercode2, createtime)
  SELECT i, defid(c, 'sku', j.sku), j.mastercode, j.mastercode2, NOW()
  FROM JSON_TABLE(p, '$.ms[*]' COLUMNS (sku VARCHAR(50) PATH '$.sku', mastercode VARCHAR(100) PATH '$.mastercode',
    mastercode2 VARCHAR(100) PATH '$.mastercode2')) j;
  INSERT INTO drpdocpay (masterid, paytypeid, amount, docno)
  SELECT i, defid(c, 'paytype', j.paytype), j.amount, j.docno
  FROM JSON_TABLE(p, '$.pays[*]' COLUMNS (paytype VARCHAR(20) PATH '$.paytype', amount DECIMAL(14,2) PATH '$.amount',
    docno VARCHAR(50) PATH '$.docno')) j;
  INSERT INTO drpdocemp (masterid, empid, discount)
  SELECT i, defid(c, 'emp', j.emp), j.discount
  FROM JSON_TABLE(p, '$.empx[*]' COLUMNS (emp VARCHAR(20) PATH '$.emp', discount DECIMAL(6,2) PATH '$.discount')) j;
  UPDATE drpdoc SET qty = (SELECT IFNULL(SUM(qty), 0) FROM drpdocdt WHERE masterid = i),
    amount = (SELECT IFNULL(SUM(qty * dprice), 0) FROM drpdocdt WHERE masterid = i),
    famount = (SELECT IFNULL(SUM(qty * fprice), 0) FROM drpdocdt WHERE masterid = i) WHERE id = i;
  COMMIT;
END //

-- J9 an out (k = 'out') or in notice done: the shipped/received quantities of its lines (outdts/indts by sku)
CREATE OR REPLACE PROCEDURE apioutin_update(p LONGTEXT, k VARCHAR(20))
BEGIN
  DECLARE c INT DEFAULT apicid(jv(p, 'appid'));
  DECLARE i INT DEFAULT (SELECT MIN(id) FROM drpdoc WHERE cid = c AND billtype = k AND masterid = jv(p, 'masterid'));
  DECLARE EXIT HANDLER FOR SQLEXCEPTION BEGIN ROLLBACK; RESIGNAL; END;
  IF i IS NULL THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '通知单不存在';
  END IF;
  START TRANSACTION;
  UPDATE drpdocdt t JOIN JSON_TABLE(JSON_EXTRACT(p, CONCAT('$.', k, 'dts')), '$[*]' COLUMNS (sku VARCHAR(50) PATH '$.sku',
      qtyout INT PATH '$.qtyout', qtyin INT PATH '$.qtyin')) j ON t.skuid = defid(c, 'sku', j.sku)
    SET t.qtydone = IF(k = 'out', j.qtyout, j.qtyin) WHERE t.masterid = i;
  UPDATE drpdoc SET status = '1', dateout = IF(k = 'out', IFNULL(jv(p, 'dateout'), CURDATE()), dateout),
    datein = IF(k = 'in', IFNULL(jv(p, 'datein'), CURDATE()), datein), traffic = IFNULL(jv(p, 'traffic'), traffic),
    trafficno = IFNULL(jv(p, 'trafficno'), trafficno), diffremark = IF(k = 'out', jv(p, 'diffremark'), diffremark),
    diffremarkin = IF(k = 'in', jv(p, 'diffremarkin'), diffremarkin), modifytime = NOW() WHERE id = i;
  COMMIT;
END //

CREATE OR REPLACE PROCEDURE apipand_get(p LONGTEXT) CALL apidoc_get(p, 'pand', NULL) //
CREATE OR REPLACE PROCEDURE apiadj_get(p LONGTEXT) CALL apidoc_get(p, 'adj', NULL) //
CREATE OR REPLACE PROCEDURE apiadj_add(p LONGTEXT) CALL apidoc_add(p, 'adj') //
CREATE OR REPLACE PROCEDURE apiretail_get2(p LONGTEXT) CALL apidoc_get(p, 'retail', NULL) //
CREATE OR REPLACE PROCEDURE apiretail_add(p LONGTEXT) CALL apidoc_add(p, 'retail') //
CREATE OR REPLACE PROCEDURE apisale_get(p LONGTEXT) CALL apidoc_get(p, 'sale', 'orig') //
CREATE OR REPLACE PROCEDURE apisalein_get(p LONGTEXT) CALL apidoc_get(p, 'sale', 'dest') //
CREATE OR REPLACE PROCEDURE apisale_add(p LONGTEXT) CALL apidoc_add(p, 'sale') //
CREATE OR REPLACE PROCEDURE apisalret_get(p LONGTEXT) CALL apidoc_get(p, 'salret', 'dest') //
CREATE OR REPLACE PROCEDURE apisalretout_get(p LONGTEXT) CALL apidoc_get(p, 'salret', 'orig') //
CREATE OR REPLACE PROCEDURE apisalret_add(p LONGTEXT) CALL apidoc_add(p, 'salret') //
CREATE OR REPLACE PROCEDURE apitran_get(p LONGTEXT) CALL apidoc_get(p, 'tran', 'orig') //
CREATE OR REPLACE PROCEDURE apitranin_get(p LONGTEXT) CALL apidoc_get(p, 'tran', 'dest') //
CREATE OR REPLACE PROCEDURE apitran_add(p LONGTEXT) CALL apidoc_add(p, 'tran') //
CREATE OR REPLACE PROCEDURE apiout_get(p LONGTEXT) CALL apidoc_get(p, 'out', 'orig') //
CREATE OR REPLACE PROCEDURE apiout_update(p LONGTEXT) CALL apioutin_update(p, 'out') //
CREATE OR REPLACE PROCEDURE apiin_get(p LONGTEXT) CALL apidoc_get(p, 'in', 'dest') //
CREATE OR REPLACE PROCEDURE apiin_update(p LONGTEXT) CALL apioutin_update(p, 'in') //
CREATE OR REPLACE PROCEDURE apipur_get(p LONGTEXT) CALL apidoc_get(p, 'pur', NULL) //
CREATE OR REPLACE PROCEDURE apipurret_get(p LONGTEXT) CALL apidoc_get(p, 'purret', NULL) //
CREATE OR REPLACE PROCEDURE apibuyeradd_get(p LONGTEXT) CALL apidoc_get(p, 'buyeradd', NULL) //
CREATE OR REPLACE PROCEDURE apibuyermin_get(p LONGTEXT) CALL apidoc_get(p, 'buyermin', NULL) //
CREATE OR REPLACE PROCEDURE apiprovideadd_get(p LONGTEXT) CALL apidoc_get(p, 'provideadd', NULL) //
CREATE OR REPLACE PROCEDURE apiprovidemin_get(p LONGTEXT) CALL apidoc_get(p, 'providemin', NULL) //

-- J11 the customers' prices of styles
CREATE OR REPLACE PROCEDURE apifob_get(p LONGTEXT)
BEGIN
  DECLARE c INT DEFAULT apicid(jv(p, 'appid'));
  SELECT defcode(c, 'style', f.styleid, 0) style, defcode(c, 'buyer', f.buyerid, 0) buyer, f.fob
  FROM deffob f WHERE f.cid = c AND (jv(p, 'buyer') IS NULL OR f.buyerid = defid(c, 'buyer', jv(p, 'buyer')));
END //

-- J12 system: sign-in (password as Func.Encrypt gives it), submitting a document, the company of the request
CREATE OR REPLACE PROCEDURE api_login(p LONGTEXT)
BEGIN
  DECLARE c INT DEFAULT apicid(jv(p, 'appid'));
  IF NOT EXISTS (SELECT 1 FROM sysuser WHERE cid = c AND usercode = jv(p, 'usercode')
                 AND loginpswd = jv(p, 'password')) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '用户名或密码错误';
  END IF;
END //

CREATE OR REPLACE PROCEDURE api_execute(p LONGTEXT)
BEGIN
  DECLARE c INT DEFAULT apicid(jv(p, 'appid'));
  UPDATE drpdoc SET submiter = jv(p, 'submiter'), submitdate = NOW(), modifytime = NOW()
  WHERE cid = c AND billtype = jv(p, 'billtype') AND masterid = jv(p, 'masterid') AND submitdate IS NULL;
  IF ROW_COUNT() = 0 THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '单据不存在或已提交';
  END IF;
END //

CREATE OR REPLACE PROCEDURE api_getcid(p LONGTEXT)
BEGIN
  SELECT apicid(jv(p, 'appid')) cid;
END //

-- J13 a pass-through procedure (almeren.drp.stock.sum): the request as XML, stock by style of a store
CREATE OR REPLACE PROCEDURE api_stock_sum(p LONGTEXT)
BEGIN
  DECLARE c INT DEFAULT apicid(ExtractValue(p, '/*/appid'));
  SELECT defcode(c, 'style', s.styleid, 0) STYLE, defcode(c, 'style', s.styleid, 1) STYLENAME, SUM(k.qty) QTY
  FROM stock k JOIN defsku s ON s.id = k.skuid
  WHERE k.cid = c AND k.storeid = defid(c, 'store', ExtractValue(p, '/*/store')) GROUP BY s.styleid ORDER BY 1;
END //

-- the api drp.stocksum of company 1 (new protocol, APIFunc.Request): the store as data, its stock by style as the list styles
CREATE OR REPLACE PROCEDURE api_stocksum(p LONGTEXT)
BEGIN
  DECLARE c INT DEFAULT apicid(ExtractValue(p, '/*/appid'));
  DECLARE i INT DEFAULT defid(c, 'store', ExtractValue(p, '/*/store'));
  SELECT defcode(c, 'store', i, 0) STORE, defcode(c, 'store', i, 1) STORENAME;
  SELECT '' styles, defcode(c, 'style', s.styleid, 0) STYLE, defcode(c, 'style', s.styleid, 1) STYLENAME, SUM(k.qty) QTY
  FROM stock k JOIN defsku s ON s.id = k.skuid WHERE k.cid = c AND k.storeid = i GROUP BY s.styleid ORDER BY 2;
END //

-- J14 the request log: request (password blanked), answer, and the request object naming the company
CREATE OR REPLACE PROCEDURE APILOG_ADD(p_req LONGTEXT, p_res LONGTEXT, p_dto LONGTEXT)
BEGIN
  INSERT INTO apilog (cid, req, resp, createtime)
  VALUES ((SELECT MIN(id) FROM syscompany WHERE companycode = JSON_VALUE(p_dto, '$.appid')), p_req, p_res, NOW());
END //

DELIMITER ;

-- sample company 1 (appid 160101, user admin of erp_api.sql): the flagship store S01 (also
-- shipping to the others) and a franchise store S02, two styles with three articles, a member, one document of each kind
INSERT IGNORE INTO sysapi (cid, api, proc, ntables) VALUES (1, 'drp.stocksum', 'api_stocksum', 2);
INSERT IGNORE INTO deftype (cid, typekind, typecode, typename) VALUES (1, 'buyertype', 'J', '加盟商'),
  (1, 'providetype', 'M', '面料'), (1, 'storetype', 'W', '仓库'), (1, 'storetype', 'S', '店铺'), (1, 'storeflag', 'Z', '直营'),
  (1, 'storeflag', 'J', '加盟'), (1, 'area', 'HD', '华东'), (1, 'city', 'SH', '上海'), (1, 'province', '31', '上海市'),
  (1, 'district', '310101', '黄浦区'), (1, 'viptype', 'V1', '普通卡'), (1, 'viptype', 'V2', '金卡');
INSERT IGNORE INTO defdep (id, cid, dep, depname, pdepid, empid, assid, createtime, modifytime) VALUES
  (1, 1, 'D01', '总部', NULL, 1301, NULL, NOW(), NOW()), (2, 1, 'D02', '零售部', 1, 1301, 1302, NOW(), NOW());
INSERT IGNORE INTO defemp (id, cid, emp, empname, depid, storeid, duty, birthday, sex, issaler, isgm, adddate, mobil,
  createtime, modifytime) VALUES
  (1301, 1, 'E01', '王经理', 1, 1, '经理', '1980-05-01', '男', 0, 1, '2015-03-01', '13900000001', NOW(), NOW()),
  (1302, 1, 'E02', '李店员', 2, 1, '店员', '1995-08-08', '女', 1, 0, '2022-06-01', '13900000002', NOW(), NOW());
INSERT IGNORE INTO defbuyer (id, cid, buyer, buyername, orgtype, fullname, buyertype, createtime, modifytime) VALUES
  (1, 1, 'B01', '浦东加盟商', '1', '上海浦东服饰有限公司', 'J', NOW(), NOW());
INSERT IGNORE INTO defprovide (id, cid, provide, providename, providetype, address, phone, linkman, createtime, modifytime)
  VALUES (1, 1, 'P01', '华纺面料', 'M', '绍兴柯桥', '0575-80000001', '陈', NOW(), NOW());
INSERT INTO defstore (id, cid, name, store, buyerid, storetype, storeflag, area, city, province, district, depid, address,
  createtime, modifytime) VALUES
  (1, 1, '旗舰店', 'S01', NULL, 'S', 'Z', 'HD', 'SH', '31', '310101', 2, '南京东路100号', NOW(), NOW()),
  (2, 1, '东门店', 'S02', 1, 'S', 'J', 'HD', 'SH', '31', NULL, NULL, '浦东大道8号', NOW(), NOW())
  ON DUPLICATE KEY UPDATE store = VALUES(store), buyerid = VALUES(buyerid), storetype = VALUES(storetype),
  storeflag = VALUES(storeflag), area = VALUES(area), city = VALUES(city), province = VALUES(province),
  district = VALUES(district), depid = VALUES(depid), address = VALUES(address), createtime = NOW(), modifytime = NOW();
INSERT IGNORE INTO defpaytype (id, cid, paytype, paytypename, isacc, ispos, isinn, issystem, extcode, createtime, modifytime)
  VALUES (1, 1, '01', '现金', 1, 1, 0, 1, 'CASH', NOW(), NOW()), (2, 1, '02', '微信', 1, 1, 0, 0, 'WX', NOW(), NOW());
INSERT IGNORE INTO deffeetype (id, cid, feetype, feetypename, isadd, ismin, issystem, feetypegrp, createtime, modifytime)
  VALUES (1, 1, 'F01', '货款', 1, 0, 1, '货款', NOW(), NOW()), (2, 1, 'F02', '返利', 0, 1, 0, '费用', NOW(), NOW());
INSERT IGNORE INTO defstyle (id, cid, style, stylename, serialno, provideid, attrib1, attrib2, dprice, dprice2, unit,
  marketdate, styletypename, sizegname, fob, purprice, createtime, modifytime) VALUES
  (1301, 1, 'S2411', '羊毛大衣', 'A01', 1, '2024', '冬', 899, 799, '件', '2024-10-01', '外套', '男装', 450, 300, NOW(), NOW()),
  (1302, 1, 'S2412', '针织衫', 'A02', 1, '2024', '秋', 299, 269, '件', '2024-08-01', '上衣', '女装', 150, 90, NOW(), NOW());
INSERT IGNORE INTO defsku (id, cid, styleid, sku, clrcode, clrname, sizecode, sizename, skuout) VALUES
  (1, 1, 1301, 'S241101M', '01', '黑色', 'M', 'M', '6901300000011'), (2, 1, 1301, 'S241101L', '01', '黑色', 'L', 'L', NULL),
  (3, 1, 1302, 'S241202S', '02', '米白', 'S', 'S', NULL);
INSERT IGNORE INTO deffob (cid, styleid, buyerid, fob) VALUES (1, 1301, 1, 520);
INSERT IGNORE INTO stock (cid, storeid, skuid, qty, qtyout, qtyin) VALUES (1, 1, 1, 50, 2, 0), (1, 1, 2, 40, 0, 0),
  (1, 1, 3, 30, 0, 5), (1, 2, 1, 3, 0, 0), (1, 2, 3, 6, 0, 0);
INSERT IGNORE INTO defvip (id, cid, vipno, vipname, mobil, discount, viptype, storeid, sex, adddate, canretail, totlecount,
  totlecountadd, totleamount, createtime, modifytime) VALUES
  (1301, 1, 'V130001', '赵敏', '13800001301', 0.9, 'V1', 1, 2, '2024-01-05', 1, 120, 120, 1200, NOW(), NOW());
INSERT IGNORE INTO vipcount (id, cid, masterid, billdate, vipid, counttype, fcost, fscale, fcount, famount, retailno,
  submitdate) VALUES (1, 1, 'JF0001', '2024-11-01', 1301, '消费', 1200, 0.1, 120, 1200, 'R0001', NOW());
INSERT IGNORE INTO vipadjlog (id, cid, vipid, origviptype, destviptype, retailno, createtime) VALUES
  (1, 1, 1301, NULL, 'V1', 'R0001', NOW());
INSERT IGNORE INTO defgift (id, cid, masterid, amount, qty, receiver, billdate, dateend, mindis, remark, mincnt, minfamt,
  createid, createtime, modifytime) VALUES (1, 1, 'G0001', 50, 10, '会员', 20241101, 20251231, 0.8, '满300减50', 1, 300, 'E01', NOW(), NOW());
INSERT IGNORE INTO defgiftdt (id, cid, giftid, docno, innno, amount, vipid, createid, createdate) VALUES
  (1, 1, 1, 'GD0001', '0001', 50, 1301, 'E01', NOW());

INSERT IGNORE INTO drpdoc (id, cid, billtype, masterid, billdate, dateout, datein, doctype, saletype, salrettype, trantype,
  pandtype, adjtype, purtype, purrettype, distype, refno, storeid, origid, destid, provideid, buyerid, vipid, feetypeid,
  paytypeid, empid, depid, qty, amount, famount, orderamount, remark, status, emps, code, createtime, modifytime, submitdate)
VALUES
  (1, 1, 'retail', 'R0001', '2024-11-01', NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, 1,
   NULL, NULL, NULL, NULL, 1301, NULL, NULL, 1302, 2, 2, 1198, 1078.20, 0, NULL, '1', '李店员', 'C-R0001', NOW(), NOW(),
   NOW()),
  (2, 1, 'sale', 'XS0001', '2024-11-02', '2024-11-02', NULL, NULL, '订货', NULL, NULL, NULL, NULL, NULL, NULL, '正价', NULL,
   NULL, 1, 2, NULL, NULL, NULL, NULL, NULL, 1301, 1, 2, 1798, 1040, 0, NULL, '1', NULL, NULL, NOW(), NOW(), NOW()),
  (3, 1, 'salret', 'TH0001', '2024-11-05', NULL, '2024-11-06', NULL, NULL, '退货', NULL, NULL, NULL, NULL, NULL, '正价',
   NULL, NULL, 2, 1, NULL, NULL, NULL, NULL, NULL, 1301, 1, 1, 899, 520, 0, NULL, '1', NULL, NULL, NOW(), NOW(), NOW()),
  (4, 1, 'tran', 'DB0001', '2024-11-03', '2024-11-03', NULL, NULL, NULL, NULL, '补货', NULL, NULL, NULL, NULL, NULL, NULL,
   NULL, 1, 2, NULL, NULL, NULL, NULL, NULL, 1301, 1, 3, 2097, 0, 0, NULL, '1', NULL, NULL, NOW(), NOW(), NOW()),
  (5, 1, 'out', 'CK0001', '2024-11-02', NULL, NULL, 'sale', NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, 'XS0001',
   NULL, 1, 2, NULL, NULL, NULL, NULL, NULL, NULL, NULL, 2, 1798, 0, 0, NULL, '0', NULL, NULL, NOW(), NOW(), NULL),
  (6, 1, 'in', 'RK0001', '2024-11-05', NULL, NULL, 'salret', NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, 'TH0001',
   NULL, 2, 1, NULL, NULL, NULL, NULL, NULL, NULL, NULL, 1, 899, 0, 0, NULL, '0', NULL, NULL, NOW(), NOW(), NULL),
  (7, 1, 'pand', 'PD0001', '2024-11-10', NULL, NULL, NULL, NULL, NULL, NULL, '全盘', NULL, NULL, NULL, NULL, NULL, 1,
   NULL, NULL, NULL, NULL, NULL, NULL, NULL, 1302, 2, -1, -299, 0, 0, NULL, '1', NULL, NULL, NOW(), NOW(), NOW()),
  (8, 1, 'adj', 'TZ0001', '2024-11-11', NULL, NULL, NULL, NULL, NULL, NULL, NULL, '报损', NULL, NULL, NULL, NULL, 1, NULL,
   NULL, NULL, NULL, NULL, NULL, NULL, 1301, 1, -1, -899, 0, 0, '破损', '1', NULL, NULL, NOW(), NOW(), NOW()),
  (9, 1, 'pur', 'CG0001', '2024-09-01', NULL, '2024-09-05', NULL, NULL, NULL, NULL, NULL, NULL, '首单', NULL, NULL, NULL,
   1, NULL, NULL, 1, NULL, NULL, NULL, NULL, 1301, 1, 100, 89900, 30000, 0, NULL, '1', NULL, NULL, NOW(), NOW(), NOW()),
  (10, 1, 'purret', 'CT0001', '2024-09-20', '2024-09-20', NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, '次品', NULL,
   NULL, 1, NULL, NULL, 1, NULL, NULL, NULL, NULL, 1301, 1, 2, 1798, 600, 0, NULL, '1', NULL, NULL, NOW(), NOW(),
   NOW()),
  (11, 1, 'buyeradd', 'SK0001', '2024-11-02', NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, 1,
   NULL, NULL, NULL, 1, NULL, 1, 2, 1301, 1, 0, 1040, 0, 1040, '货款', '1', NULL, NULL, NOW(), NOW(), NOW()),
  (12, 1, 'buyermin', 'FY0001', '2024-11-30', NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, 1,
   NULL, NULL, NULL, 1, NULL, 2, 1, 1301, 1, 0, 100, 0, 0, '月返利', '1', NULL, NULL, NOW(), NOW(), NOW()),
  (13, 1, 'provideadd', 'FK0001', '2024-09-06', NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL,
   1, NULL, NULL, 1, NULL, NULL, 1, 1, 1301, 1, 0, 30000, 0, 0, '首单货款', '1', NULL, NULL, NOW(), NOW(), NOW()),
  (14, 1, 'providemin', 'KK0001', '2024-09-21', NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL,
   1, NULL, NULL, 1, NULL, NULL, 2, 1, 1301, 1, 0, 600, 0, 0, '退货扣款', '1', NULL, NULL, NOW(), NOW(), NOW());
INSERT IGNORE INTO drpdocdt (id, masterid, skuid, qty, qtydoc, qtydone, dprice, fprice, cost) VALUES
  (1, 1, 1, 1, 0, 0, 899, 809.10, 300), (2, 1, 3, 1, 0, 0, 299, 269.10, 90),
  (3, 2, 1, 1, 0, 0, 899, 520, 300), (4, 2, 2, 1, 0, 0, 899, 520, 300), (5, 3, 2, 1, 0, 0, 899, 520, 300),
  (6, 4, 1, 2, 0, 0, 899, 0, 300), (7, 4, 3, 1, 0, 0, 299, 0, 90),
  (8, 5, 1, 1, 0, 0, 899, 0, 0), (9, 5, 2, 1, 0, 0, 899, 0, 0), (10, 6, 2, 1, 0, 0, 899, 0, 0),
  (11, 7, 3, -1, 7, 6, 299, 0, 90), (12, 8, 1, -1, 0, 0, 899, 0, 300),
  (13, 9, 1, 100, 0, 0, 899, 300, 300), (14, 10, 2, 2, 0, 0, 899, 300, 300);
INSERT IGNORE INTO drpdocms (id, masterid, skuid, mastercode, mastercode2, createtime) VALUES
  (1, 1, 1, 'MS24010100001', 'QR24010100001', NOW()), (2, 2, 1, 'MS24010100002', NULL, NOW());
INSERT IGNORE INTO drpdocpay (id, masterid, paytypeid, amount, docno) VALUES (1, 1, 1, 78.20, NULL), (2, 1, 2, 1000, 'WX0001');
INSERT IGNORE INTO drpdocemp (id, masterid, empid, discount) VALUES (1, 1, 1302, 0.9);
