-- Stand-in for the database of an inventory site of the asset management server (another
-- product): its nodes, deployment profiles and SNMP devices, with only the columns the suite reads.
-- Load it into a database of your choice, e.g.  mariadb -e 'CREATE DATABASE vamsite' && mariadb vamsite < stubs/vamsite.sql
CREATE TABLE Nodes (NodeName VARCHAR(255), NetAddress VARCHAR(64));
CREATE TABLE DeploymentProfiles (ProfileID INT PRIMARY KEY);
CREATE TABLE SNMPDevices (IPAddress VARCHAR(64), DeviceType VARCHAR(64));
