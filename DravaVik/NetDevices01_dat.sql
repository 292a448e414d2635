-- The system database of the suite (DravaVik): devices, jobs and program options.
-- Load with:  mariadb < DravaVik/NetDevices01_dat.sql
CREATE DATABASE IF NOT EXISTS NetDevices01_dat;
CREATE USER IF NOT EXISTS 'censusapplication'@'%' IDENTIFIED BY 'DB_PASSWORD_PLACEHOLDER';
CREATE USER IF NOT EXISTS 'censusapplication'@'localhost' IDENTIFIED BY 'DB_PASSWORD_PLACEHOLDER';
GRANT ALL PRIVILEGES ON NetDevices01_dat.* TO 'censusapplication'@'%';
GRANT ALL PRIVILEGES ON NetDevices01_dat.* TO 'censusapplication'@'localhost';
USE NetDevices01_dat;

CREATE TABLE IF NOT EXISTS tblDts (
    nID INT NOT NULL PRIMARY KEY,
    Name VARCHAR(255),
    Domain VARCHAR(255),
    Net_Address VARCHAR(64),
    Mac_Address VARCHAR(64),
    Last_Discovered DATETIME NULL,
    Last_Pinged DATETIME NULL,
    Deployment_Timestamp DATETIME NULL,
    Type VARCHAR(64),
    Source_Host VARCHAR(255),
    Show_In_Summary VARCHAR(8),
    nSubstateID INT NULL,
    Inventory_Site VARCHAR(255),
    Deployment_Profile_ID INT NULL,
    Last_Online_Status INT NULL,
    VAM_Client_Version VARCHAR(64),
    Client_Location VARCHAR(1024),
    Last_Push VARCHAR(64),
    Revision VARCHAR(64),
    Web_ID VARCHAR(255),
    Access_Client_Location INT NULL,
    Access_Client_Registry INT NULL,
    VAM_Client_Version___from_Site VARCHAR(64),
    LastUpdated DATETIME NULL
);

CREATE TABLE IF NOT EXISTS tblJobs (
    nID INT NOT NULL PRIMARY KEY,
    Owner VARCHAR(64) NOT NULL,
    Host VARCHAR(255) NULL,
    CommandLine VARCHAR(1024) NOT NULL,
    Arguments VARCHAR(1024) NULL,
    PrefixCommand INT NOT NULL DEFAULT 0,
    User VARCHAR(255) NULL,
    Domain VARCHAR(255) NULL,
    Password VARCHAR(255) NULL,
    Credentials VARCHAR(255) NULL,
    ProcessID INT NOT NULL DEFAULT 0,
    State INT NOT NULL DEFAULT 0,
    AtDate DATETIME NULL,
    Recursion INT NOT NULL DEFAULT 0,
    RecursionData VARCHAR(64) NULL
);

CREATE TABLE IF NOT EXISTS tblProperty (
    nID INT NOT NULL PRIMARY KEY,
    tName VARCHAR(255),
    tValue VARCHAR(1024)
);
