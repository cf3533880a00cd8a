-- A sample cross-tab report: the tables a .cus file carries, and the sales data its sql selects.
create table ad_cxtab(piid, name, filter, owner, creationdate, rowcnt int not null, usr_sgrade int not null, sql);
create table ad_cxtab_param(name, description, value);
create table ad_cxtab_dimension(id, description, position_, hidehtml, orderno);
create table ad_cxtab_fact(id int, description not null, function_, userfact, valuename, valueformat, sgrade, orderno, isactive);
create table sale(store, style, season, qty, amt, discount);

insert into ad_cxtab values(1, '款式销售分析', '', '张三', '2024-05-01 10:00', 12, 5,
  'select style, store, season, sum(qty), sum(amt), null, null, avg(ifnull(discount, null)) from sale group by style, store, season order by store, style');
insert into ad_cxtab_param values('serverurl', '图片服务器', 'http://127.0.0.1:18080');
insert into ad_cxtab_dimension values(10, '款色', 'V', 'N', 1);
insert into ad_cxtab_dimension values(20, '门店', 'H', 'N', 2);
insert into ad_cxtab_dimension values(30, '季节', 'P', 'N', 3);
insert into ad_cxtab_fact values(1, '数量', 'SUM', null, 'qty', '#,##0', null, 1, 'Y');
insert into ad_cxtab_fact values(2, '金额', 'SUM', null, 'amt', '#,##0.00', 0, 2, 'Y');
insert into ad_cxtab_fact values(3, '单价', 'SUM', '=amt/qty', 'price', '0.00', null, 3, 'Y');
insert into ad_cxtab_fact values(4, '小计', 'SUM', '', 'subqty', null, null, 4, 'Y');
insert into ad_cxtab_fact values(5, '成本', 'SUM', null, 'cost', '#,##0.00', 9, 5, 'Y');
insert into ad_cxtab_fact values(6, '折扣', 'AVG', null, null, '0.00', 1, 6, 'Y');

insert into sale values('北京店', 'A100-红', '春', 3, 300, 0.9);
insert into sale values('北京店', 'A100-红', '夏', 2, 200, null);
insert into sale values('北京店', 'B200-蓝', '春', 1, 150, 0.8);
insert into sale values('上海店', 'A100-红', '春', 4, 400, null);
insert into sale values('上海店', 'B200-蓝', '夏', null, 0, null);
insert into sale values('上海店', 'C300-黑', '秋', 5, 1000, 0.7);
