-- Example content for the LSM database stand-in (run after lsm.sql): pending Reset, Export, Synchronize and
-- GetVersion commands, locking system 1 with a gateway (phi 1001), a lock (phi 2001) and a transponder (phi 3001),
-- and a new export job for the gateway with one item that sets the transponder in the lock.
INSERT INTO VNServerCommands (Code) VALUES (100), (101), (102), (105);
INSERT INTO LockingSystems (Id, Extension) VALUES (1, 0);
INSERT INTO Devices (LockingSystemId, Id, Type, Phi) VALUES (1, 1, 6, 1001);
INSERT INTO Devices (LockingSystemId, Id, Type, Phi) VALUES (1, 1, 1, 2001);
INSERT INTO Devices (LockingSystemId, Id, Type, Phi) VALUES (1, 1, 2, 3001);
INSERT INTO ExportJobs (Id, LockingSystemId, GatewayPhi) VALUES (1, 1, 1001);
INSERT INTO ExportJobItems (Id, ExportJobId, LockId, CredentialId, Action) VALUES (1, 1, 1, 1, 1);
