CREATE TABLE Settings (Name TEXT PRIMARY KEY, Value TEXT);
CREATE TABLE Terminals (Name TEXT, IsOpen INTEGER);
INSERT INTO Settings VALUES ('StorecenterAddress', '127.0.0.1:8080'), ('StorecenterSupportsHTTPS', '0'),
    ('OpenstoreVersion', '7.2.0'), ('StorelogixVersion', '3.1.0');
INSERT INTO Terminals VALUES ('Kassa 1', 1), ('Kassa 2', 0);
