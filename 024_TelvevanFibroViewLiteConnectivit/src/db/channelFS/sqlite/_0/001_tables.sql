-- Channel store (velmetecconnect.sqlite): channels and their inbound and outbound settings
-- (Telvevan.Core.Data.ChannelInstance, InBoundSetting, OutBoundSetting), message templates
-- (MessageTemplate; the hard delete finds rows by id) and the dictionaries the scripts look up.
CREATE TABLE IF NOT EXISTS channel (
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  Name TEXT NULL,
  InBoundId INTEGER NOT NULL DEFAULT 0,
  OutBoundId INTEGER NOT NULL DEFAULT 0,
  Description TEXT NULL,
  Status INTEGER NOT NULL DEFAULT 0,
  Timestamp DATETIME NULL,
  PreInBoundScript TEXT NULL,
  Script TEXT NULL,
  PostOutBoundScript TEXT NULL,
  ResponseTemplate TEXT NULL,
  ErrorResponseTemplate TEXT NULL,
  SupportPatientSearch INTEGER NOT NULL DEFAULT 0,
  EnableDetailLog INTEGER NOT NULL DEFAULT 0,
  ResponseTemplateID TEXT NULL,
  ErrorResponseTemplateID TEXT NULL,
  MessageProcessType INTEGER NOT NULL DEFAULT 0,
  Error TEXT NULL,
  MessageProcessTimeoutInSeconds INTEGER NOT NULL DEFAULT 60
);

CREATE TABLE IF NOT EXISTS inbound (
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  Type INTEGER NOT NULL DEFAULT 0,
  Content TEXT NULL,
  Timestamp DATETIME NULL,
  ExecutionDelay INTEGER NULL
);

CREATE TABLE IF NOT EXISTS outbound (
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  Type INTEGER NOT NULL DEFAULT 0,
  Content TEXT NULL,
  Timestamp DATETIME NULL,
  ExecutionDelay INTEGER NULL
);

CREATE TABLE IF NOT EXISTS message_template (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  TemplateID TEXT NOT NULL UNIQUE,
  TemplateName TEXT NULL,
  TemplateText TEXT NULL,
  DebugText TEXT NULL,
  TemplateEngine INTEGER NOT NULL DEFAULT 0,
  IsDeleted INTEGER NULL,
  CreatedAt DATETIME NULL,
  UpdatedAt DATETIME NULL,
  ContentType INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS fsconnect_dictionary (
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  ExternalID TEXT NULL,
  Name TEXT NULL,
  DisplayName TEXT NULL,
  Description TEXT NULL,
  Ts DATETIME NULL
);

CREATE TABLE IF NOT EXISTS fsconnect_dictionary_item (
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  ExternalID TEXT NULL,
  DictionaryID INTEGER NOT NULL DEFAULT 0,
  "Key" TEXT NULL,
  DisplayValue TEXT NULL,
  ValueType INTEGER NULL,
  Value TEXT NULL,
  Ts DATETIME NULL
);
