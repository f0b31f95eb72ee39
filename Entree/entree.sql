-- entree's database for MariaDB: every table that the engine's SQL names, and the seed of the sample site
-- (a portal with a workgroup, the applications "Contacts" and "Places", two users and the guest, their ACL and menu ACL,
-- contacts, places, the home page's frame and news, two external links). Loaded by .ci/mariadb into the database entree, made anew each time.
-- The engine's connection sets sql_mode ANSI_QUOTES,NO_BACKSLASH_ESCAPES (web.config).
SET NAMES utf8mb4;

-- portals, applications, users
CREATE TABLE IF NOT EXISTS _en_group (objid varchar(40) PRIMARY KEY, objname nvarchar(255), pobjid varchar(40), defsobjid varchar(40),
  stylesheet varchar(255), objlogourl varchar(255), style varchar(40), picture varchar(255), picture2 varchar(255), bannerimg varchar(255),
  icon varchar(255), sequence int, status char(1), rootid varchar(40), depth int);
CREATE TABLE IF NOT EXISTS _en_appclass (classid varchar(40) PRIMARY KEY, classname nvarchar(255), defmenuid varchar(255),
  rootdocid varchar(40), defaultapp varchar(255), defaultpage varchar(255));
CREATE TABLE IF NOT EXISTS _en_application (objid varchar(40) PRIMARY KEY, objname nvarchar(255), classid varchar(40), pobjid varchar(40),
  status char(1), sequence int, description nvarchar(1000), specialpopupurl varchar(255), specialpopupparam varchar(255));
CREATE TABLE IF NOT EXISTS _en_user (uid varchar(40) PRIMARY KEY, loginid nvarchar(64) UNIQUE, password varchar(64), fullname nvarchar(255),
  email varchar(255), pickorder int, deflanguage varchar(20), defgrpid varchar(40), defappid varchar(40));
CREATE TABLE IF NOT EXISTS _en_personal_setting (ugid varchar(40), portalid varchar(40), appid varchar(40), stylesheet varchar(255));
CREATE TABLE IF NOT EXISTS _en_grouplist (objid varchar(40), pid varchar(40));
CREATE TABLE IF NOT EXISTS _en_group_lineage (objid varchar(40), lineage varchar(1000), depth int, Path varchar(1000));
CREATE TABLE IF NOT EXISTS _en_systemfunction (name nvarchar(255), FunctionLogo varchar(255), FunctionLink varchar(1000),
  Description nvarchar(1000), sortingorder int);
CREATE TABLE IF NOT EXISTS _en_orgchartmaster (id varchar(40) PRIMARY KEY, xmlfile varchar(255));
CREATE TABLE IF NOT EXISTS _en_orgchart (id varchar(40) PRIMARY KEY, pid varchar(40), ugid varchar(40), rank varchar(40), orgid varchar(40));
CREATE OR REPLACE VIEW _en_userandgroup AS SELECT uid AS objid, fullname AS name FROM _en_user UNION SELECT objid, objname FROM _en_group;
CREATE OR REPLACE VIEW _en_vuserandgroup AS SELECT uid AS objid, loginid AS objname FROM _en_user UNION SELECT objid, objname FROM _en_group;

-- access control: _en_acl points an object at the holder of its entries; an entry's role lists the rights (rd,cr,ed,de)
CREATE TABLE IF NOT EXISTS _en_acl (objid varchar(40), pobjid varchar(40), PRIMARY KEY (objid, pobjid));
CREATE TABLE IF NOT EXISTS _en_aclentry (entryid varchar(40) PRIMARY KEY, objid varchar(40), uid varchar(40), role varchar(255));
CREATE TABLE IF NOT EXISTS _en_approle (classid varchar(40), rolename nvarchar(255), role varchar(40));
CREATE TABLE IF NOT EXISTS _en_aclrole (entryid varchar(40), role varchar(40));
CREATE TABLE IF NOT EXISTS _en_appmenuacl (appid varchar(40), menuid varchar(255), ugid varchar(40), rd char(1), tp varchar(10));

-- logs, attachments, rich text, views, documents
CREATE TABLE IF NOT EXISTS _en_log (id varchar(40) PRIMARY KEY, userid nvarchar(64), username nvarchar(255), date datetime, action varchar(255),
  pagefrom varchar(255), pageto varchar(255), realuid varchar(40), appid varchar(40));
CREATE TABLE IF NOT EXISTS _en_logupdate (logid varchar(40), sort int, field nvarchar(128), prevalue nvarchar(256), postvalue nvarchar(256));
CREATE TABLE IF NOT EXISTS _en_logattachment (id varchar(40) PRIMARY KEY, userid varchar(40), attid nvarchar(255), actiondt datetime, pid varchar(40));
CREATE TABLE IF NOT EXISTS _en_attachobject (id varchar(255) PRIMARY KEY, pid varchar(40), tp varchar(40), name nvarchar(255), path varchar(1000),
  size decimal(18,1), folder varchar(1000), date datetime, status varchar(20), logid varchar(40));
CREATE TABLE IF NOT EXISTS _en_extlink (linkid varchar(255) PRIMARY KEY, appid varchar(40), linkdetail varchar(2000), anonymous char(1));
CREATE TABLE IF NOT EXISTS _en_richtext (id varchar(40) PRIMARY KEY, tp varchar(10), text longtext, timestamp datetime);
CREATE TABLE IF NOT EXISTS _en_viewnrow (ugid varchar(40), enid varchar(255), viewname varchar(255), nrow varchar(10));
CREATE TABLE IF NOT EXISTS _en_appstyle (appid varchar(40), sort int, style varchar(40), timestamp datetime);
CREATE TABLE IF NOT EXISTS _sf_doc (id varchar(40), appid varchar(40), objid varchar(40), pobjid varchar(40), style varchar(40), timestamp datetime);
CREATE TABLE IF NOT EXISTS _sf_news (id varchar(40) PRIMARY KEY, html longtext, sort int);
CREATE TABLE IF NOT EXISTS tcdocument (objid varchar(40), pobjid varchar(40), objname nvarchar(255), pobjtabname varchar(255), subject nvarchar(255),
  description nvarchar(1000), createdate datetime, createby varchar(64), category varchar(40), numAttach int, totalAttach int, formID varchar(255),
  objstatus char(1), isPublic int, objstate char(1));
CREATE TABLE IF NOT EXISTS zen_auditlog (id varchar(40) PRIMARY KEY, pid varchar(40), lv int, uid varchar(64), msg nvarchar(255), param nvarchar(256),
  timestamp datetime, type int);

-- workflow
CREATE TABLE IF NOT EXISTS _en_wk_master (id varchar(40) PRIMARY KEY, xmlfile varchar(255), orgchart varchar(255), uploadgif varchar(255),
  class varchar(255), diagid varchar(40));
CREATE TABLE IF NOT EXISTS _en_wk_diagram (diagid varchar(40) PRIMARY KEY, xmlfile varchar(255), actwkid varchar(40));
CREATE TABLE IF NOT EXISTS _en_wk_application (wfappid varchar(40), diagid varchar(40));
CREATE TABLE IF NOT EXISTS _en_wk_flow (id varchar(40) PRIMARY KEY, wkid varchar(40), class varchar(255), action varchar(255), dockey varchar(255),
  docvalue varchar(1000), path int, startby varchar(40), startdt datetime, wfappid varchar(40), endby varchar(40), enddt datetime, status varchar(20));
CREATE TABLE IF NOT EXISTS _en_wk_process (id varchar(40), wkid varchar(40), tp varchar(20), form varchar(255), action varchar(255),
  refkey varchar(255), func varchar(255), name nvarchar(255), pickuser varchar(20), acl varchar(2000), notify varchar(20), msgid varchar(255),
  msgparam varchar(1000), notifyrcpt varchar(2000), duehour varchar(20), cldrname varchar(255), mode varchar(20),
  cx int, cy int, lx int, ly int, rx int, ry int, PRIMARY KEY (id, wkid));
CREATE TABLE IF NOT EXISTS _en_wk_action (id varchar(40), wkid varchar(40), fromid varchar(40), toid varchar(40), acl varchar(2000), sort int,
  sequence int, name nvarchar(255), statement varchar(2000), isactionby varchar(10), func varchar(255), actid varchar(40), tostatus varchar(40),
  touser varchar(2000), notify varchar(20), msgid varchar(255), msgparam varchar(1000), notifyrcpt varchar(2000), duehour varchar(20),
  PRIMARY KEY (id, wkid));
CREATE TABLE IF NOT EXISTS _en_wk_log (id varchar(40) PRIMARY KEY, flowid varchar(40), processid varchar(40), class varchar(255), action varchar(255),
  dockey varchar(255), docvalue varchar(1000), path int, createdate datetime, description nvarchar(1000), fromid varchar(40), fromname nvarchar(255),
  actiondate datetime, actionname nvarchar(255), actionby varchar(40), actionbyname nvarchar(255), comment nvarchar(2000), actid varchar(40),
  tostatus varchar(40), duedt datetime, todoid varchar(40), msgboxid varchar(40));
CREATE TABLE IF NOT EXISTS _en_wk_logpending (logid varchar(40), id varchar(40), username nvarchar(255), tp char(1));
CREATE TABLE IF NOT EXISTS _en_wk_logdelegation (tp char(1), logid varchar(40), toid varchar(40), fromid varchar(40));
CREATE TABLE IF NOT EXISTS _en_wk_logbuparam (busetid varchar(40), sendbu char(1), sendtodo char(1), sendnoti char(1), fromuid varchar(40),
  msgid varchar(255), msgparam varchar(1000), url0 varchar(1000), url1 varchar(1000));
CREATE TABLE IF NOT EXISTS _en_wk_delegation (fromuid varchar(40), touid varchar(40), tp varchar(10), status char(1), startdt datetime,
  enddt datetime, diagid varchar(40));
CREATE TABLE IF NOT EXISTS _en_wk_standby (fromuid varchar(40), touid varchar(40), status char(1), diagid varchar(40), priority int);
CREATE TABLE IF NOT EXISTS _en_wk_customlookup (custname varchar(255), classname varchar(255), funcname varchar(255), status char(1));
CREATE TABLE IF NOT EXISTS _en_mc_todo (objid varchar(40), touid varchar(40), fromuid varchar(40), sent_date datetime, recv_date datetime,
  PRIMARY KEY (objid, touid));

-- the sample application
CREATE TABLE IF NOT EXISTS contacts (id varchar(40) PRIMARY KEY, name nvarchar(100), email varchar(100), phone varchar(40), city nvarchar(60),
  note nvarchar(1000), kind varchar(20), company nvarchar(100), nextcall date, street nvarchar(100), zip varchar(10), bio varchar(40),
  files varchar(40));
-- the site's system log (setting entreeSysLog, the class contacts.syslogBO): a row a request
CREATE TABLE IF NOT EXISTS syslog (startdt datetime, enddt datetime, userid varchar(40), clientip varchar(40), appid varchar(40),
  enid varchar(255), action varchar(255), module nvarchar(255), error nvarchar(1000));
-- regions (no parent) and their cities
CREATE TABLE IF NOT EXISTS places (code varchar(10) PRIMARY KEY, name nvarchar(60), parent varchar(10));

INSERT IGNORE INTO _en_group (objid, objname, pobjid, defsobjid, sequence, status, rootid, depth) VALUES ('PT01', 'Entree', NULL, 'AP01', 1, 'A', 'PT01', 0),
  ('WG01', 'Sales', 'PT01', 'AP02', 1, 'A', 'PT01', 1);
INSERT IGNORE INTO _en_appclass (classid, classname, defmenuid, defaultapp) VALUES ('CL01', 'Contacts', 'contacts_menu', 'contacts_list|_OPEN'),
  ('CL02', 'Places', 'places_menu', 'places_tree|_OPEN');
INSERT IGNORE INTO _en_application (objid, objname, classid, pobjid, status, sequence, description) VALUES ('AP01', 'Contacts', 'CL01', 'PT01', 'A', 1, 'The people we work with'),
  ('AP02', 'Places', 'CL02', 'WG01', 'A', 1, 'Regions and cities');
-- passwords: alice123 and bob123, stored as sha-256 of uid + password (common.GetDigest)
INSERT IGNORE INTO _en_user (uid, loginid, password, fullname, email, pickorder, deflanguage, defgrpid, defappid) VALUES
  ('U01', 'alice', '724b72a733a7c59679cfead43a20e1ab0a6bd06b131c564d97047e777ddc7b2e', 'Alice Editor', 'alice@localhost', 1, '', 'PT01', 'AP01'),
  ('U02', 'bob', '26df7c03797bfe0bfceadd265a31b7a74af170d7a71e76674f71aef14259235b', 'Bob Reader', 'bob@localhost', 2, '', 'PT01', 'AP01'),
  ('U00', 'guest', NULL, 'Guest', NULL, 9, '', 'WG01', 'AP02');
-- the guest is who comes without signing in when the setting AllowAnonymousAccount names him (the sample ships with it empty;
-- with no password, the login page never lets him in): he reads the places
INSERT IGNORE INTO _en_acl (objid, pobjid) VALUES ('PT01', 'PT01'), ('WG01', 'PT01'), ('AP01', 'AP01'), ('AP02', 'AP02');
INSERT IGNORE INTO _en_aclentry (entryid, objid, uid, role) VALUES ('E01', 'PT01', 'U01', 'rd'), ('E02', 'PT01', 'U02', 'rd'),
  ('E03', 'AP01', 'U01', 'rd,cr,ed,de'), ('E04', 'AP01', 'U02', 'rd'), ('E05', 'AP02', 'U01', 'rd,cr,ed,de'), ('E06', 'AP02', 'U02', 'rd'),
  ('E07', 'PT01', 'U00', 'rd'), ('E08', 'AP02', 'U00', 'rd');
-- the application's role "editor" (rule role(editor)) is alice's
INSERT IGNORE INTO _en_approle (classid, rolename, role) VALUES ('CL01', 'editor', 'ED');
INSERT IGNORE INTO _en_aclrole (entryid, role) VALUES ('E03', 'ED');
-- the menu's ACL: bob does not see "New contact" (rd 'x' shows an item, anything else hides it)
INSERT IGNORE INTO _en_appmenuacl (appid, menuid, ugid, rd, tp) VALUES ('AP01', 'm_new', 'U02', '', 'u');
INSERT IGNORE INTO places (code, name, parent) VALUES ('AN', 'Andalucía', NULL), ('AR', 'Aragón', NULL), ('GA', 'Galicia', NULL),
  ('IB', 'Illes Balears', NULL), ('MD', 'Comunidad de Madrid', NULL), ('MU', 'Región de Murcia', NULL), ('PV', 'País Vasco', NULL),
  ('VC', 'Comunitat Valenciana', NULL), ('MAD', 'Madrid', 'MD'), ('SVQ', 'Sevilla', 'AN'), ('AGP', 'Málaga', 'AN'), ('GRX', 'Granada', 'AN'),
  ('ODB', 'Córdoba', 'AN'), ('VLC', 'Valencia', 'VC'), ('ALC', 'Alicante', 'VC'), ('BIO', 'Bilbao', 'PV'), ('ZAZ', 'Zaragoza', 'AR'),
  ('RMU', 'Murcia', 'MU'), ('PMI', 'Palma', 'IB'), ('VGO', 'Vigo', 'GA');
INSERT IGNORE INTO contacts (id, name, email, phone, city, kind, company, nextcall, street, zip) VALUES
  ('C01', 'Ana García', 'ana@example.com', '600100101', 'Madrid', 'client', 'Aceites del Sur', '2024-02-10', 'Calle Mayor 1', '28013'),
  ('C02', 'Bruno Díaz', 'bruno@example.com', '600100102', 'Sevilla', 'supplier', 'Bodegas Díaz', '2024-02-14', NULL, NULL),
  ('C03', 'Carmen Ruiz', 'carmen@example.com', '600100103', 'Valencia', 'private', NULL, '2024-02-26', NULL, NULL),
  ('C04', 'David López', 'david@example.com', '600100104', 'Bilbao', 'client', 'Ferrería López', NULL, NULL, NULL),
  ('C05', 'Elena Martín', 'elena@example.com', '600100105', 'Zaragoza', 'client', 'Martín y Cía', NULL, NULL, NULL),
  ('C06', 'Fernando Gil', 'fernando@example.com', '600100106', 'Málaga', 'private', NULL, NULL, NULL, NULL),
  ('C07', 'Gloria Sanz', 'gloria@example.com', '600100107', 'Murcia', 'client', 'Conservas Sanz', NULL, NULL, NULL),
  ('C08', 'Hugo Torres', 'hugo@example.com', '600100108', 'Palma', 'supplier', 'Torres Náutica', NULL, NULL, NULL),
  ('C09', 'Inés Vega', 'ines@example.com', '600100109', 'Granada', 'private', NULL, NULL, NULL, NULL),
  ('C10', 'Jorge Romero', 'jorge@example.com', '600100110', 'Alicante', 'client', 'Romero Textil', NULL, NULL, NULL),
  ('C11', 'Lucía Navarro', 'lucia@example.com', '600100111', 'Córdoba', 'supplier', 'Navarro Cuero', NULL, NULL, NULL),
  ('C12', 'Mario Ortega', 'mario@example.com', '600100112', 'Vigo', 'client', 'Pescados Ortega', NULL, NULL, NULL);
-- a contact's notes are the rich text (_en_richtext) of the id in its column bio
UPDATE contacts SET bio = CONCAT('BIO', id) WHERE bio IS NULL;
-- the home page's frame (_en_appstyle: the application's layout 1 is the rich text FS01) and its news (_sf_news)
INSERT IGNORE INTO _en_appstyle (appid, sort, style, timestamp) VALUES ('AP01', 1, 'FS01', '2024-01-01');
INSERT IGNORE INTO _sf_news (id, html, sort) VALUES ('AP01', 'NW01', 1);
INSERT IGNORE INTO _en_richtext (id, tp, text, timestamp) VALUES
  ('FS01', 'A', '<Frame><Column id="c1" wd="60%"><Element tp="calls" cp="Next calls"/></Column><Column id="c2" wd="40%"><Element tp="news" cp="News"/></Column></Frame>', '2024-01-01'),
  ('NW01', 'U', '<p>Welcome to <b>Contacts</b>: the people we work with.</p>', '2024-01-01');
-- external links (entree.aspx?LINKID=...): a contact's page for who signs in, a place's page for anyone (anonymous, with the guest)
INSERT IGNORE INTO _en_extlink (linkid, appid, linkdetail, anonymous) VALUES
  ('ANA', 'AP01', '_enid=contacts_form&_Action=_OPEN&_AppID=AP01&_KEY.df=df.id%3D%27C01%27', 'N'),
  ('SEVILLA', 'AP02', '_enid=places_form&_Action=_OPEN&_AppID=AP02&_KEY.df=df.code%3D%27SVQ%27', 'Y');
