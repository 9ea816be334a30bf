CREATE TABLE FileInfo (
  Id TEXT PRIMARY KEY,
  FileName TEXT,
  FileSize INTEGER,
  Totaloffset INTEGER NOT NULL DEFAULT 0,
  FilePath TEXT,
  RuquestUser TEXT,
  TransferType TEXT,
  IfTransferd INTEGER NOT NULL DEFAULT 0,
  Mergeing INTEGER NOT NULL DEFAULT 0
);
