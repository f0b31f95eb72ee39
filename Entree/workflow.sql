-- The sample application's workflow, loaded after entree.sql (it keeps what is there): the diagram of Entree/approval.xml
-- (read from that file: the client needs --local-infile and the repository as its folder), who approves contacts, the
-- user who stands in for him, and the holiday calendars that due dates skip (a calendar's name, "" the default one).
SET NAMES utf8mb4;
CREATE TABLE IF NOT EXISTS _en_holiday (cldrname nvarchar(255), holiday date, PRIMARY KEY (cldrname, holiday));

LOAD XML LOCAL INFILE 'Entree/approval.xml' IGNORE INTO TABLE _en_wk_master ROWS IDENTIFIED BY '<Master>';
LOAD XML LOCAL INFILE 'Entree/approval.xml' IGNORE INTO TABLE _en_wk_diagram ROWS IDENTIFIED BY '<Diagram>';
LOAD XML LOCAL INFILE 'Entree/approval.xml' IGNORE INTO TABLE _en_wk_process ROWS IDENTIFIED BY '<Process>';
LOAD XML LOCAL INFILE 'Entree/approval.xml' IGNORE INTO TABLE _en_wk_action ROWS IDENTIFIED BY '<Action>';
DELETE FROM _en_wk_customlookup WHERE custname = 'approvers';
LOAD XML LOCAL INFILE 'Entree/approval.xml' INTO TABLE _en_wk_customlookup ROWS IDENTIFIED BY '<CustomLookup>';

-- bob approves contacts (the right "ap" of the application's ACL); carol (password carol123) may read them and
-- stands in for bob when he delegates his steps or lets them pass their due date
INSERT IGNORE INTO _en_user (uid, loginid, password, fullname, email, pickorder, deflanguage, defgrpid, defappid) VALUES
  ('UW01', 'carol', '87399e5490683321cad87efef75f17c77cdbae602518096eb576f30ca199b463', 'Carol O''Brien', 'carol@localhost', 3, '', 'PT01', 'AP01');
INSERT IGNORE INTO _en_aclentry (entryid, objid, uid, role) VALUES ('EW01', 'AP01', 'U02', 'ap'), ('EW02', 'PT01', 'UW01', 'rd'),
  ('EW03', 'AP01', 'UW01', 'rd');
