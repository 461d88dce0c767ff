-- Stand-in for the device database Devices.svd that the device stack (SVStack) opens: an SQLite schema
-- holding the Admin table, from which SVStack reads the device database version (PName 'DBVersion').
-- Make it with: sqlite3 Devices.svd < Devices.sql
CREATE TABLE Admin (
    PName TEXT PRIMARY KEY,
    PVal  TEXT
);
INSERT INTO Admin (PName, PVal) VALUES ('DBVersion', '1.00');
