-- Stand-in for a WELRATIX 2 catalog: the tables and columns that the tools' SQL names, with a few
-- sample rows. Make one with: sqlite3 sample.welratix < stubs/catalog.sql
-- FolderTable.fFolderAttributes: 4 raw bytes, byte 0 the folder type, byte 1 the category
-- (1 day note, 2 import, 3 roll, 4 group, 5 email share).
-- ImageTable.fFolderInfoArray: 32-bit little-endian folder ids, zeros are empty slots.
-- fImageAttributes: 0, 16, 32 photo; 1 video; 2 audio; 3 creation.
-- fMediaProxyPathIdFromMedia: 0 online, otherwise offline.
CREATE TABLE VersionTable (fVersion INTEGER);
INSERT INTO VersionTable VALUES (2);

CREATE TABLE FolderTable (fFolderId INTEGER, fFolderName VARCHAR(255), fParentFolderId INTEGER,
  fDateTimeLow DATETIME, fFolderAttributes BLOB);
INSERT INTO FolderTable VALUES
  (1, 'Places', 0, '2003-01-01 00:00:00', X'00000000'),
  (2, 'Paris', 1, '2003-01-01 00:00:00', X'00000000'),
  (3, 'London', 1, '2003-01-01 00:00:00', X'00000000'),
  (4, 'Family', 0, '2003-01-01 00:00:00', X'00000000'),
  (5, '', 0, '2003-07-04 10:00:00', X'00020000'),
  (6, 'Summer', 0, '2003-07-05 00:00:00', X'00030000'),
  (7, 'Notes', 0, '2003-07-04 00:00:00', X'00010000'),
  (8, 'Friends', 0, '2003-08-01 00:00:00', X'00050000'),
  (9, 'Favorites', 0, '2003-01-01 00:00:00', X'05000080');

CREATE TABLE ImageTable (fImageId INTEGER, fImageOriginalFileName VARCHAR(255),
  fImageCaption VARCHAR(255), fImageAttributes INTEGER, fMediaProxyPathIdFromMedia INTEGER,
  fImageTime DATETIME, fImageOriginalFilePath VARCHAR(255), fMediaFullPath VARCHAR(255),
  fMediaEditedFullPath VARCHAR(255), fOriginalMetadataDate DATETIME,
  fOriginalMediaFileDate DATETIME, fMediaFileSize INTEGER, fFolderInfoArray BLOB);
INSERT INTO ImageTable VALUES
  (1, 'eiffel.jpg', 'The tower', 0, 0, '2003-07-04 09:05:00', 'C:\Photos', 'C:\\Photos\\eiffel.jpg',
   'C:\\Photos\\Edited\\eiffel.jpg', '2003-07-04 09:05:00', '2003-07-04 09:05:00', 1200, X'020000000400000009000000'),
  (2, 'bridge.jpg', '', 16, 1, '2003-07-05 12:00:00', 'D:\Trip', 'D:\\Trip\\bridge.jpg',
   NULL, '1601-01-01 00:00:00', '2003-07-05 12:00:00', 2300, X'0300000000000000'),
  (3, 'street.avi', 'Street', 1, 0, '2003-07-04 11:00:00', 'C:\Photos', 'C:\\Photos\\street.avi',
   NULL, '2003-07-04 11:00:00', '2003-07-04 11:00:00', 9000, X'0200000063000000'),
  (4, 'song.mp3', 'Song', 2, 0, '2003-07-06 08:00:00', 'C:\Music', 'C:\\Music\\song.mp3',
   NULL, '2003-07-06 08:00:00', '2003-07-06 08:00:00', 4000, X'00000000'),
  (5, 'card.psd', 'Card', 3, 1, '2003-08-02 10:00:00', 'C:\Work', 'C:\\Work\\card.psd',
   NULL, '2003-08-02 10:00:00', '2003-08-02 10:00:00', 500, X'0400000005000000060000000700000008000000');

-- The thumbnail tool refuses a catalog under 256 KB.
CREATE TABLE Padding (fData BLOB);
INSERT INTO Padding VALUES (zeroblob(300000));
