-- 004 web ordering (WebOrder pages; companies and users are in db/erp_api.sql): order fairs with styles in colours and sizes, the order sheets
-- (busbespeak) and their quantities, and the procedures the pages call.
CREATE TABLE ordfair (id INT PRIMARY KEY, cid INT NOT NULL, title VARCHAR(100), image_path VARCHAR(200), status INT);
CREATE TABLE ordsizegroup (id INT PRIMARY KEY, name VARCHAR(50));
CREATE TABLE ordsize (id INT PRIMARY KEY, sizegid INT, sizecode VARCHAR(20), sizename VARCHAR(20), sizecol VARCHAR(10));
CREATE TABLE ordclr (id INT PRIMARY KEY, clr VARCHAR(20), clrname VARCHAR(50));
CREATE TABLE ordstyle (
  id INT PRIMARY KEY, orderid INT NOT NULL, no INT, style VARCHAR(30), stylename VARCHAR(100), memo VARCHAR(200),
  fprice DECIMAL(12,2), dprice DECIMAL(12,2), image1_path VARCHAR(200), sizegid INT,
  ismust TINYINT(1) DEFAULT 0, ismain TINYINT(1) DEFAULT 0, isstop TINYINT(1) DEFAULT 0
);
CREATE TABLE ordsku (id INT PRIMARY KEY, styleid INT, clrid INT, sizeid INT, qtycan INT DEFAULT 0);
-- per fair: kind 1 the quick-quantity buttons, kind 2 the size ratios ("a-b-c" in size order)
CREATE TABLE ordkey (orderid INT, kind INT, sortid INT, caption VARCHAR(20), val VARCHAR(50));
CREATE TABLE ordfavor (styleid INT, storeid INT, PRIMARY KEY (styleid, storeid));
-- an order sheet: bstatus 1 open, 2 submitted; status 1 valid
CREATE TABLE busbespeak (
  id INT AUTO_INCREMENT PRIMARY KEY, orderid INT, userid INT, bstatus INT DEFAULT 1, status INT DEFAULT 1,
  isdel INT DEFAULT 0, createtime DATETIME
);
CREATE TABLE busbespeakdt (bespeakid INT, skuid INT, qty INT, PRIMARY KEY (bespeakid, skuid));
CREATE VIEW v_orddt AS
  SELECT d.bespeakid, k.styleid, k.clrid, k.sizeid, d.qty, d.qty * s.fprice amt, s.style, s.stylename
    FROM busbespeakdt d JOIN ordsku k ON k.id = d.skuid JOIN ordstyle s ON s.id = k.styleid WHERE d.qty <> 0;

DELIMITER //

-- the sign-in of a token issued by CheckLogin (db/erp_api.sql): company code, user code, encrypted password
CREATE OR REPLACE PROCEDURE AutoLogin(p_token VARCHAR(64))
BEGIN
  IF NOT EXISTS (SELECT 1 FROM syslogin WHERE token = p_token) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '无效：登录令牌无效！';
  END IF;
  SELECT c.companycode, u.usercode, u.loginpswd
    FROM syslogin l JOIN sysuser u ON u.id = l.userid JOIN syscompany c ON c.id = u.cid WHERE l.token = p_token;
END //

CREATE OR REPLACE PROCEDURE SysUser_ChangePswd(p_user INT, p_old VARCHAR(100), p_new VARCHAR(100))
BEGIN
  IF NOT EXISTS (SELECT 1 FROM sysuser WHERE id = p_user AND loginpswd = p_old) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '无效：原密码不正确！';
  END IF;
  UPDATE sysuser SET loginpswd = p_new WHERE id = p_user;
END //

CREATE OR REPLACE PROCEDURE DefOrder_GetLast(p_user INT)
BEGIN
  SELECT orderid, id FROM busbespeak WHERE userid = p_user AND isdel = 0 ORDER BY id DESC LIMIT 1;
END //

CREATE OR REPLACE PROCEDURE DefOrder_Get(p_user INT)
BEGIN
  SELECT o.id OrderId, o.title, o.image_path FROM ordfair o JOIN sysuser u ON u.cid = o.cid
   WHERE u.id = p_user AND o.status = 1 ORDER BY o.id;
END //

-- the user's sheets of a fair, a page of p_size; then the last page index and the fair's title
CREATE OR REPLACE PROCEDURE DefOrder_GetBespeak(p_user INT, p_order INT, p_page INT, p_size INT)
BEGIN
  DECLARE v_off INT DEFAULT GREATEST(p_page, 0) * p_size;
  SELECT b.id, IF(b.bstatus = 2, 2, 1) bsptype,
         CONCAT('单号：', b.id, '\n日期：', DATE_FORMAT(b.createtime, '%Y-%m-%d'), '\n数量：', IFNULL(SUM(v.qty), 0),
                '\n金额：', IFNULL(SUM(v.amt), 0), '\n', IF(b.bstatus = 2, '已提交', '未提交')) bsptext
    FROM busbespeak b LEFT JOIN v_orddt v ON v.bespeakid = b.id
   WHERE b.userid = p_user AND b.orderid = p_order AND b.isdel = 0
   GROUP BY b.id, b.bstatus, b.createtime ORDER BY b.id LIMIT v_off, p_size;
  SELECT GREATEST(CEIL(COUNT(b.id) / p_size) - 1, 0) lastpage, MAX(o.title) title
    FROM ordfair o LEFT JOIN busbespeak b ON b.orderid = o.id AND b.userid = p_user AND b.isdel = 0 WHERE o.id = p_order;
END //

CREATE OR REPLACE PROCEDURE DefOrder_Insert(p_user INT, p_order INT)
BEGIN
  IF NOT EXISTS (SELECT 1 FROM ordfair o JOIN sysuser u ON u.cid = o.cid WHERE o.id = p_order AND u.id = p_user AND o.status = 1) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '无效：订货会不存在！';
  END IF;
  INSERT INTO busbespeak (orderid, userid, createtime) VALUES (p_order, p_user, NOW());
  SELECT LAST_INSERT_ID() id;
END //

-- the sheet's status line with its totals, and the title of the All tab
CREATE OR REPLACE PROCEDURE DefOrder_GetInfo(p_user INT, p_order INT, p_bespeak INT)
BEGIN
  IF NOT EXISTS (SELECT 1 FROM busbespeak WHERE id = p_bespeak AND userid = p_user AND orderid = p_order AND isdel = 0) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '无效：订单不存在！';
  END IF;
  SELECT CONCAT('单号：', b.id, '  ', IF(b.bstatus = 2, '已提交', '未提交'), '  款数：', COUNT(DISTINCT v.styleid),
                '  数量：', IFNULL(SUM(v.qty), 0), '  金额：', IFNULL(SUM(v.amt), 0)) msg,
         CONCAT('全部(', (SELECT COUNT(1) FROM ordstyle WHERE orderid = p_order), ')') title
    FROM busbespeak b LEFT JOIN v_orddt v ON v.bespeakid = b.id WHERE b.id = p_bespeak GROUP BY b.id, b.bstatus;
END //

-- the styles of a tab: IsAll, IsMust, IsMain, IsStop, IsFavor, IsDone (ordered in the sheet), IsUndo (not ordered)
CREATE OR REPLACE PROCEDURE DefOrder_List(p_user INT, p_bespeak INT, p_type VARCHAR(10))
BEGIN
  SELECT s.id ID, s.image1_path Image1_Path, CONCAT(s.style, ' ', s.stylename) StyleMemo, IFNULL(q.qty, 0) Qty
    FROM busbespeak b JOIN ordstyle s ON s.orderid = b.orderid JOIN sysuser u ON u.id = p_user
    LEFT JOIN (SELECT styleid, SUM(qty) qty FROM v_orddt WHERE bespeakid = p_bespeak GROUP BY styleid) q ON q.styleid = s.id
    LEFT JOIN ordfavor f ON f.styleid = s.id AND f.storeid = u.storeid
   WHERE b.id = p_bespeak AND CASE p_type WHEN 'IsMust' THEN s.ismust = 1 WHEN 'IsMain' THEN s.ismain = 1
     WHEN 'IsStop' THEN s.isstop = 1 WHEN 'IsFavor' THEN f.styleid IS NOT NULL WHEN 'IsDone' THEN q.qty IS NOT NULL
     WHEN 'IsUndo' THEN q.qty IS NULL ELSE 1 END
   ORDER BY s.no;
END //

-- the ordered colours of a page of styles (5 a page) matching the search, one column per size (S1..S8); their
-- size groups; the sizes (all of each group, or only those ordered); and the sheet's status
CREATE OR REPLACE PROCEDURE DefOrder_Matrix(p_user INT, p_bespeak INT, p_search VARCHAR(100), p_allsize INT, p_page INT)
BEGIN
  DECLARE v_size INT DEFAULT 5;
  DECLARE v_off INT DEFAULT GREATEST(p_page, 0) * 5;
  DECLARE v_like VARCHAR(102) DEFAULT CONCAT('%', IFNULL(p_search, ''), '%');
  DECLARE v_styles INT;
  SELECT COUNT(DISTINCT styleid) INTO v_styles FROM v_orddt WHERE bespeakid = p_bespeak AND (style LIKE v_like OR stylename LIKE v_like);
  DROP TEMPORARY TABLE IF EXISTS tmp_ordpg;
  CREATE TEMPORARY TABLE tmp_ordpg (styleid INT PRIMARY KEY);
  INSERT INTO tmp_ordpg SELECT styleid FROM (SELECT DISTINCT styleid FROM v_orddt
    WHERE bespeakid = p_bespeak AND (style LIKE v_like OR stylename LIKE v_like) ORDER BY styleid LIMIT v_off, v_size) p;
  DROP TEMPORARY TABLE IF EXISTS tmp_ordmx;
  CREATE TEMPORARY TABLE tmp_ordmx (
    SizeGid INT, ID INT, Image1_Path VARCHAR(200), StyleMemo VARCHAR(200), Clrs INT, Clr VARCHAR(20), ClrName VARCHAR(50),
    FPrice DECIMAL(12,2), IsMust TINYINT(1), IsMain TINYINT(1), IsStop TINYINT(1), IsFavor TINYINT(1),
    S1 INT, S2 INT, S3 INT, S4 INT, S5 INT, S6 INT, S7 INT, S8 INT);
  INSERT INTO tmp_ordmx
  SELECT s.sizegid, s.id, s.image1_path, CONCAT(s.style, '<br>', s.stylename), c.clrs, r.clr, r.clrname, s.fprice,
         s.ismust, s.ismain, s.isstop, EXISTS (SELECT 1 FROM ordfavor f JOIN sysuser u ON u.storeid = f.storeid WHERE f.styleid = s.id AND u.id = p_user),
         SUM(IF(z.sizecol = 'S1', v.qty, NULL)), SUM(IF(z.sizecol = 'S2', v.qty, NULL)), SUM(IF(z.sizecol = 'S3', v.qty, NULL)),
         SUM(IF(z.sizecol = 'S4', v.qty, NULL)), SUM(IF(z.sizecol = 'S5', v.qty, NULL)), SUM(IF(z.sizecol = 'S6', v.qty, NULL)),
         SUM(IF(z.sizecol = 'S7', v.qty, NULL)), SUM(IF(z.sizecol = 'S8', v.qty, NULL))
    FROM tmp_ordpg p JOIN v_orddt v ON v.styleid = p.styleid AND v.bespeakid = p_bespeak
    JOIN ordstyle s ON s.id = v.styleid JOIN ordclr r ON r.id = v.clrid JOIN ordsize z ON z.id = v.sizeid
    JOIN (SELECT styleid, COUNT(DISTINCT clrid) clrs FROM v_orddt WHERE bespeakid = p_bespeak GROUP BY styleid) c ON c.styleid = s.id
   GROUP BY s.id, r.id;
  SELECT * FROM tmp_ordmx ORDER BY ID, Clr;
  SELECT DISTINCT g.id ID, g.name FROM ordsizegroup g JOIN tmp_ordmx m ON m.SizeGid = g.id ORDER BY g.id;
  SELECT z.sizegid SizeGid, z.sizename, z.sizecol FROM ordsize z
   WHERE z.sizegid IN (SELECT SizeGid FROM tmp_ordmx)
     AND (p_allsize = 1 OR z.id IN (SELECT v.sizeid FROM tmp_ordpg p JOIN v_orddt v ON v.styleid = p.styleid AND v.bespeakid = p_bespeak))
   ORDER BY z.sizegid, z.sizecol;
  SELECT CONCAT('单号：', id, '  ', IF(bstatus = 2, '已提交', '未提交')) MSG, bstatus BStatus, id MasterId,
         GREATEST(CEIL(v_styles / v_size) - 1, 0) MaxPage FROM busbespeak WHERE id = p_bespeak;
END //

CREATE OR REPLACE PROCEDURE BUSORDER_Submit(p_bespeak INT)
BEGIN
  IF (SELECT bstatus FROM busbespeak WHERE id = p_bespeak AND isdel = 0) <> 1 THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '无效：订单不是未提交状态！';
  END IF;
  IF NOT EXISTS (SELECT 1 FROM v_orddt WHERE bespeakid = p_bespeak) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '无效：订单没有订货数量，不能提交！';
  END IF;
  UPDATE busbespeak SET bstatus = 2 WHERE id = p_bespeak;
END //

CREATE OR REPLACE PROCEDURE BUSORDER_Unsubmit(p_bespeak INT)
BEGIN
  IF (SELECT bstatus FROM busbespeak WHERE id = p_bespeak AND isdel = 0) <> 2 THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '无效：订单不是已提交状态！';
  END IF;
  UPDATE busbespeak SET bstatus = 1 WHERE id = p_bespeak;
END //

CREATE OR REPLACE PROCEDURE DefOrder_ClrSize(p_style INT)
BEGIN
  SELECT k.clrid ClrId, k.sizeid SizeId, r.clrname ClrName, k.id ID, r.clr Clr, z.sizecol SizeCol, z.sizename SizeName, z.sizecode SizeCode
    FROM ordsku k JOIN ordclr r ON r.id = k.clrid JOIN ordsize z ON z.id = k.sizeid WHERE k.styleid = p_style;
END //

-- a style's header with its totals in the sheet; its SKUs' quantities; the fair's quick buttons and ratios
CREATE OR REPLACE PROCEDURE DefOrder_GetEditPage(p_style INT, p_bespeak INT)
BEGIN
  SELECT EXISTS (SELECT 1 FROM ordfavor f JOIN sysuser u ON u.storeid = f.storeid JOIN busbespeak b ON b.userid = u.id
                  WHERE f.styleid = s.id AND b.id = p_bespeak) IsFavor,
         s.image1_path Image1_Path, s.stylename StyleName, s.no No, s.style Style, s.fprice FPrice, s.dprice DPrice,
         s.memo Data, IFNULL(SUM(v.qty), 0) Qty, IFNULL(SUM(v.amt), 0) Amt
    FROM ordstyle s LEFT JOIN v_orddt v ON v.styleid = s.id AND v.bespeakid = p_bespeak WHERE s.id = p_style GROUP BY s.id;
  SELECT k.id, IFNULL(d.qty, 0) qty, k.qtycan FROM ordsku k LEFT JOIN busbespeakdt d ON d.skuid = k.id AND d.bespeakid = p_bespeak
   WHERE k.styleid = p_style;
  SELECT caption FROM ordkey WHERE kind = 1 AND orderid = (SELECT orderid FROM ordstyle WHERE id = p_style) ORDER BY sortid;
  SELECT caption, val FROM ordkey WHERE kind = 2 AND orderid = (SELECT orderid FROM ordstyle WHERE id = p_style) ORDER BY sortid;
END //

CREATE OR REPLACE PROCEDURE DefOrder_Favor(p_style INT, p_store INT, p_favor INT)
BEGIN
  IF p_favor = 1 THEN
    INSERT IGNORE INTO ordfavor (styleid, storeid) VALUES (p_style, p_store);
  ELSE
    DELETE FROM ordfavor WHERE styleid = p_style AND storeid = p_store;
  END IF;
END //

CREATE OR REPLACE PROCEDURE DefOrder_CheckOpen(p_bespeak INT)
BEGIN
  IF NOT EXISTS (SELECT 1 FROM busbespeak WHERE id = p_bespeak AND bstatus = 1 AND isdel = 0) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '无效：订单已提交或已删除，不能修改！';
  END IF;
END //

CREATE OR REPLACE PROCEDURE DefOrder_Clear(p_style INT, p_bespeak INT)
BEGIN
  CALL DefOrder_CheckOpen(p_bespeak);
  DELETE FROM busbespeakdt WHERE bespeakid = p_bespeak AND skuid IN (SELECT id FROM ordsku WHERE styleid = p_style);
END //

CREATE OR REPLACE PROCEDURE DefOrder_SaveOne(p_style INT, p_bespeak INT, p_clr INT, p_size INT, p_qty INT)
BEGIN
  DECLARE v_sku INT;
  CALL DefOrder_CheckOpen(p_bespeak);
  SELECT id INTO v_sku FROM ordsku WHERE styleid = p_style AND clrid = p_clr AND sizeid = p_size;
  IF v_sku IS NULL THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '无效：该颜色尺码不存在！';
  END IF;
  DELETE FROM busbespeakdt WHERE bespeakid = p_bespeak AND skuid = v_sku;
  IF p_qty <> 0 THEN
    INSERT INTO busbespeakdt (bespeakid, skuid, qty) VALUES (p_bespeak, v_sku, p_qty);
  END IF;
END //

-- one colour's quantities by size ("size,size,..." with "qty,qty,..."); answers them in the same order
CREATE OR REPLACE PROCEDURE DefOrder_SaveRatio(p_style INT, p_bespeak INT, p_clr INT, p_sizes VARCHAR(500), p_qtys VARCHAR(500))
BEGIN
  DECLARE i INT DEFAULT 1;
  DECLARE n INT DEFAULT LENGTH(p_sizes) - LENGTH(REPLACE(p_sizes, ',', '')) + 1;
  WHILE i <= n DO
    CALL DefOrder_SaveOne(p_style, p_bespeak, p_clr, SUBSTRING_INDEX(SUBSTRING_INDEX(p_sizes, ',', i), ',', -1),
                          SUBSTRING_INDEX(SUBSTRING_INDEX(p_qtys, ',', i), ',', -1));
    SET i = i + 1;
  END WHILE;
  SELECT GROUP_CONCAT(IFNULL(d.qty, 0) ORDER BY FIND_IN_SET(k.sizeid, p_sizes)) FROM ordsku k
    LEFT JOIN busbespeakdt d ON d.skuid = k.id AND d.bespeakid = p_bespeak
   WHERE k.styleid = p_style AND k.clrid = p_clr AND FIND_IN_SET(k.sizeid, p_sizes) > 0;
END //

DELIMITER ;

-- sample (company 1, code 160101, whose user admin / 123456 is in db/erp_api.sql): the system variables the pages
-- read and an order fair of two styles in colours and sizes
INSERT IGNORE INTO sysparm (cid, parmcode, parmvalue) VALUES
  (1, '4079', '0'), (1, '4073', '3F'), (1, '4071', '0'), (1, '2011', '100,100,80,60,40,50,80,90'), (1, '2010', '60,0,40');
INSERT INTO ordfair VALUES (1, 1, '2027春夏订货会', 'WebOrder/blank.png', 1);
INSERT INTO ordsizegroup VALUES (1, '服装码');
INSERT INTO ordsize VALUES (1, 1, 'S', 'S', 'S1'), (2, 1, 'M', 'M', 'S2'), (3, 1, 'L', 'L', 'S3'), (4, 1, 'XL', 'XL', 'S4');
INSERT INTO ordclr VALUES (1, '01', '黑色'), (2, '02', '白色');
INSERT INTO ordstyle VALUES
  (1, 1, 1, 'S27001', '衬衫', '棉质长袖衬衫', 199, 99.50, 'WebOrder/blank.png', 1, 1, 0, 0),
  (2, 1, 2, 'S27002', 'T恤', '圆领短袖T恤', 99, 49.50, 'WebOrder/blank.png', 1, 0, 1, 0);
INSERT INTO ordsku (id, styleid, clrid, sizeid) VALUES
  (1, 1, 1, 1), (2, 1, 1, 2), (3, 1, 1, 3), (4, 1, 1, 4), (5, 1, 2, 1), (6, 1, 2, 2), (7, 1, 2, 3), (8, 1, 2, 4),
  (9, 2, 1, 1), (10, 2, 1, 2), (11, 2, 1, 3);
INSERT INTO ordkey VALUES (1, 1, 1, '1', NULL), (1, 1, 2, '2', NULL), (1, 1, 3, '5', NULL), (1, 1, 4, '10', NULL),
  (1, 2, 1, '单件', '1-1-1-1'), (1, 2, 2, '配比1221', '1-2-2-1');
