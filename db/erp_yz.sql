-- 003 almeRen, the Youzan console (almeRen.WapUI.YZHelper): the shop's credentials, what it pulls from Youzan, the
-- ERP data it pushes, the push messages it applies, and its log. Re-runnable: drops only these tables.
DROP TABLE IF EXISTS yz_basein, yz_log, yz_goods, yz_sku, yz_order, yz_orderdt, yz_vip, yz_express, yz_msg, yz_ship, yz_stock;

-- the company's Youzan app and shop token (GetTokenByCode writes the token)
CREATE TABLE yz_basein (
  cid INT PRIMARY KEY, appid VARCHAR(64), appsecret VARCHAR(64), accesstoken VARCHAR(128), refreshtoken VARCHAR(128),
  expires DATETIME, authority_id VARCHAR(64)
);
-- every call (request, reply, result) and every run's summary
CREATE TABLE yz_log (
  id INT AUTO_INCREMENT PRIMARY KEY, cid INT, api VARCHAR(100), request TEXT, response MEDIUMTEXT, msg VARCHAR(1000), createtime DATETIME
);
-- pulled: goods, their SKUs (item_no = the article's barcode), orders and their lines, members, carriers
CREATE TABLE yz_goods (
  cid INT, item_id BIGINT, item_no VARCHAR(50), title VARCHAR(200), created_time VARCHAR(20), update_time VARCHAR(20),
  PRIMARY KEY (cid, item_id)
);
CREATE TABLE yz_sku (
  cid INT, sku_id BIGINT, item_id BIGINT, item_no VARCHAR(50), modified VARCHAR(20), PRIMARY KEY (cid, sku_id)
);
CREATE TABLE yz_order (
  cid INT, tid VARCHAR(40), status_str VARCHAR(40), pay_time VARCHAR(20), update_time VARCHAR(20), express_type INT,
  receiver_name VARCHAR(50), receiver_tel VARCHAR(30), delivery_province VARCHAR(30), delivery_city VARCHAR(30),
  delivery_district VARCHAR(30), delivery_address VARCHAR(200), delivery_postal_code VARCHAR(10),
  buyer_phone VARCHAR(30), fans_nickname VARCHAR(50), buyer_message VARCHAR(500),
  post_fee DECIMAL(14,2), total_fee DECIMAL(14,2), payment DECIMAL(14,2), PRIMARY KEY (cid, tid)
);
CREATE TABLE yz_orderdt (
  cid INT, oid VARCHAR(40), tid VARCHAR(40), outer_sku_id VARCHAR(50), outer_item_id VARCHAR(50), title VARCHAR(200),
  num INT, price DECIMAL(14,2), payment DECIMAL(14,2), PRIMARY KEY (cid, oid)
);
-- members; points and pointtime are the ERP's (SetCount pushes them, GetMsg applies Youzan's changes)
CREATE TABLE yz_vip (
  cid INT, mobile VARCHAR(20), name VARCHAR(50), gender INT, birthday VARCHAR(20), remark VARCHAR(200), is_member INT,
  out_user_id VARCHAR(64), province VARCHAR(30), city VARCHAR(30), county VARCHAR(30), address VARCHAR(200),
  points INT DEFAULT 0, pointtime DATETIME, PRIMARY KEY (cid, mobile)
);
CREATE TABLE yz_express (
  cid INT, id INT, name VARCHAR(50), display INT, PRIMARY KEY (cid, id)
);
-- Youzan's push messages as received (content: the points message, FansEntity JSON); status 0 new, 1 applied, 2 no member
CREATE TABLE yz_msg (
  id INT AUTO_INCREMENT PRIMARY KEY, cid INT, content TEXT, createtime DATETIME, status INT DEFAULT 0, result VARCHAR(200)
);
-- the ERP's shipments of Youzan orders (trafficid: Youzan's carrier id); shipstatus 0 to send, 1 sent
CREATE TABLE yz_ship (
  cid INT, tid VARCHAR(40), trafficid INT, trafficno VARCHAR(40), shiptime DATETIME, shipstatus INT DEFAULT 0,
  PRIMARY KEY (cid, tid)
);
-- the ERP's stock by article (defskuview.id) and store (storecode = the Youzan store's extCode)
CREATE TABLE yz_stock (
  cid INT, skuid INT, storecode VARCHAR(20), qty INT, price DECIMAL(14,2), modifytime DATETIME, PRIMARY KEY (cid, skuid, storecode)
);

-- sample: company 1's app on the stand-in (stubs/OpenApiServer/Youzan.cs knows the same app and token)
INSERT INTO yz_basein VALUES (1, 'yz-app-1', 'yz-secret-1', 'yz-token-1', NULL, NULL, NULL);
INSERT INTO yz_stock VALUES
  (1, 1, 'S01', 12, 899, NOW()), (1, 3, 'S01', 7, 299, NOW()), (1, 2, 'S01', 4, 899, NOW() - INTERVAL 30 DAY),
  (1, 1, 'S99', 2, 899, NOW());
INSERT INTO yz_vip (cid, mobile, name, gender, points, pointtime) VALUES
  (1, '13800000001', '张三', 1, 150, NOW()), (1, '13800000002', '李四', 2, 20, NOW() - INTERVAL 30 DAY);
INSERT INTO yz_ship VALUES (1, 'E20261201000001', 1, 'SF1000000001', NOW(), 0);
INSERT INTO yz_msg (cid, content, createtime) VALUES
  (1, '{"fans_id":1,"mobile":"13800000001","amount":30,"total":180,"description":"下单送积分","event_type":2,"biz_value":"E20261201000002","unique_id":"u1"}', NOW()),
  (1, '{"fans_id":9,"mobile":"13900000009","amount":-5,"total":0,"description":"退款扣积分","event_type":3,"biz_value":"R1","unique_id":"u2"}', NOW());
