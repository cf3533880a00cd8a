// The member site's calls to VipHandle.ashx (form post; {"ret":"s"} or {"ret":"e","msg":...}) and its accordions.
function val(id) { return document.getElementById(id).value; }
function vipPost(action, data, done) {
  var x = new XMLHttpRequest(), q = [];
  for (var k in data) q.push(k + '=' + encodeURIComponent(data[k]));
  x.open('POST', 'VipHandle.ashx?action=' + action, true);
  x.setRequestHeader('Content-Type', 'application/x-www-form-urlencoded');
  x.onload = function () { var r = JSON.parse(x.responseText); if (r.ret == 's') { if (done) done(r); } else alert(r.msg); };
  x.send(q.join('&'));
}
document.addEventListener('click', function (e) {
  var t = e.target.closest ? e.target.closest('.tab') : null, h = t && t.parentNode;
  if (h && /-header$/.test(h.id)) { var c = document.getElementById(h.id.replace('-header', '-content')); c.style.display = c.style.display == 'none' ? 'block' : 'none'; }
});
