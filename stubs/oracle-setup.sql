-- Setup of the Oracle stand-in (MariaDB started with --sql-mode=ORACLE,NO_BACKSLASH_ESCAPES, so that a
-- backslash in a string stays as in Oracle): its database and user, and the TO_DATE that MariaDB lacks.
-- ./run loads it before sql/schema.sql.
CREATE DATABASE FOPO;
CREATE USER 'fopo'@'127.0.0.1' IDENTIFIED BY 'fopo';
GRANT ALL ON FOPO.* TO 'fopo'@'127.0.0.1';
USE FOPO;
DELIMITER //
CREATE FUNCTION TO_DATE(v VARCHAR2, f VARCHAR2) RETURN DATE AS
BEGIN
  RETURN STR_TO_DATE(v, REPLACE(REPLACE(REPLACE(f, 'YYYY', '%Y'), 'MM', '%m'), 'DD', '%d'));
END;
//
DELIMITER ;
