-- Stand-in for the CMS host: the tables and columns that the project's SQL and mappings name.
-- {identity} is the dialect's auto-numbered primary key column type.
CREATE TABLE IF NOT EXISTS umbracoNode (id {identity}, trashed TINYINT(1) NOT NULL DEFAULT 0, parentID INT NOT NULL DEFAULT -1, nodeUser INT NULL, level SMALLINT NOT NULL DEFAULT 0, path NVARCHAR(150) NOT NULL DEFAULT '-1', sortOrder INT NOT NULL DEFAULT 0, uniqueID CHAR(36) NULL, text NVARCHAR(255) NULL, nodeObjectType CHAR(36) NULL, createDate DATETIME NULL);
CREATE TABLE IF NOT EXISTS umbracoUserType (id {identity}, userTypeAlias NVARCHAR(50) NULL, userTypeName NVARCHAR(255) NOT NULL, userTypeDefaultPermissions NVARCHAR(50) NULL);
CREATE TABLE IF NOT EXISTS umbracoUser (id {identity}, userDisabled TINYINT(1) NOT NULL DEFAULT 0, userNoConsole TINYINT(1) NOT NULL DEFAULT 0, userType INT NOT NULL, startStructureID INT NULL, startMediaID INT NULL, userName NVARCHAR(255) NOT NULL, userLogin NVARCHAR(125) NOT NULL, userPassword NVARCHAR(500) NOT NULL, userEmail NVARCHAR(255) NOT NULL, userLanguage NVARCHAR(10) NULL, securityStampToken NVARCHAR(255) NULL);
CREATE TABLE IF NOT EXISTS umbracoUser2app (user INT NOT NULL, app NVARCHAR(50) NOT NULL, PRIMARY KEY (user, app));
CREATE TABLE IF NOT EXISTS umbracoUser2NodePermission (userId INT NOT NULL, nodeId INT NOT NULL, permission NVARCHAR(255) NOT NULL, PRIMARY KEY (userId, nodeId, permission));
CREATE TABLE IF NOT EXISTS umbracoLanguage (id {identity}, languageISOCode NVARCHAR(10) NULL, languageCultureName NVARCHAR(100) NULL);
CREATE TABLE IF NOT EXISTS cmsDictionary (pk {identity}, id CHAR(36) NOT NULL, parent CHAR(36) NULL, [key] NVARCHAR(450) NOT NULL);
CREATE TABLE IF NOT EXISTS cmsLanguageText (pk {identity}, languageId INT NOT NULL, UniqueId CHAR(36) NOT NULL, value NVARCHAR(1000) NOT NULL);
CREATE TABLE IF NOT EXISTS cmsDataType (pk {identity}, nodeId INT NOT NULL, propertyEditorAlias NVARCHAR(255) NOT NULL, dbType NVARCHAR(50) NOT NULL);
CREATE TABLE IF NOT EXISTS cmsDataTypePreValues (id {identity}, datatypeNodeId INT NOT NULL, value TEXT NULL, sortorder INT NOT NULL, alias NVARCHAR(50) NULL);
CREATE TABLE IF NOT EXISTS cmsContentType (pk {identity}, nodeId INT NOT NULL, alias NVARCHAR(255) NULL, icon NVARCHAR(255) NULL, thumbnail NVARCHAR(255) NOT NULL DEFAULT 'folder.png', description NVARCHAR(1500) NULL, isContainer TINYINT(1) NOT NULL DEFAULT 0, allowAtRoot TINYINT(1) NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS cmsPropertyTypeGroup (id {identity}, contenttypeNodeId INT NOT NULL, text NVARCHAR(255) NOT NULL, sortorder INT NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS cmsContentTypeAllowedContentType (Id INT NOT NULL, AllowedId INT NOT NULL, SortOrder INT NOT NULL DEFAULT 0, PRIMARY KEY (Id, AllowedId));
CREATE TABLE IF NOT EXISTS cmsPropertyType (id {identity}, dataTypeId INT NOT NULL, contentTypeId INT NOT NULL, propertyTypeGroupId INT NULL, Alias NVARCHAR(255) NOT NULL, Name NVARCHAR(255) NULL, sortOrder INT NOT NULL DEFAULT 0, mandatory TINYINT(1) NOT NULL DEFAULT 0, Description NVARCHAR(2000) NULL, UniqueID CHAR(36) NOT NULL);
-- data
INSERT INTO umbracoUserType (userTypeAlias, userTypeName, userTypeDefaultPermissions) VALUES ('admin', 'Administrators', 'CADMOSKTPIURZ:5F7');
INSERT INTO umbracoUserType (userTypeAlias, userTypeName, userTypeDefaultPermissions) VALUES ('writer', 'Writer', 'CAH:F');
INSERT INTO umbracoUserType (userTypeAlias, userTypeName, userTypeDefaultPermissions) VALUES ('editor', 'Editors', 'CADMOSKTPUZ:5F');
INSERT INTO umbracoUserType (userTypeAlias, userTypeName, userTypeDefaultPermissions) VALUES ('translator', 'Translator', 'AF');
INSERT INTO umbracoUser (userDisabled, userNoConsole, userType, startStructureID, startMediaID, userName, userLogin, userPassword, userEmail, userLanguage) VALUES (1, 1, 1, -1, -1, 'Administrator', 'admin', '', 'admin@localhost', 'en');
UPDATE umbracoUser SET id = 0 WHERE userLogin = 'admin';
INSERT INTO umbracoNode (id, trashed, parentID, nodeUser, level, path, sortOrder, uniqueID, text, nodeObjectType, createDate) VALUES (-1, 0, -1, 0, 0, '-1', 0, '916724a5-173d-4619-b97e-b9de133dd6f5', 'SYSTEM DATA: umbraco master root', 'ea7d8624-4cfe-4578-a871-24aa946bf34d', '2000-01-01 00:00:00');
INSERT INTO umbracoNode (trashed, parentID, nodeUser, level, path, sortOrder, uniqueID, text, nodeObjectType, createDate) VALUES (0, -1, 0, 1, '-1', 0, 'd59be02f-1df9-4228-aa1e-01917d806cda', 'Member', '9b5416fb-e72f-45a9-a07b-5a9a2709ce43', '2000-01-01 00:00:00');
INSERT INTO umbracoNode (trashed, parentID, nodeUser, level, path, sortOrder, uniqueID, text, nodeObjectType, createDate) VALUES (0, -1, 0, 1, '-1', 0, '4c52d8ab-54e6-40cd-999c-7a5f24903e4d', 'File', '4ea4382b-2f5a-4c2b-9587-ae9b3cf3602e', '2000-01-01 00:00:00');
INSERT INTO umbracoNode (trashed, parentID, nodeUser, level, path, sortOrder, uniqueID, text, nodeObjectType, createDate) VALUES (0, -1, 0, 1, '-1', 0, 'f38bd2d7-65d0-48e6-95dc-87ce06ec2d3d', 'Folder', '4ea4382b-2f5a-4c2b-9587-ae9b3cf3602e', '2000-01-01 00:00:00');
INSERT INTO umbracoNode (trashed, parentID, nodeUser, level, path, sortOrder, uniqueID, text, nodeObjectType, createDate) VALUES (0, -1, 0, 1, '-1', 0, 'cc07b313-0843-4aa8-bbda-871c8da728c8', 'Image', '4ea4382b-2f5a-4c2b-9587-ae9b3cf3602e', '2000-01-01 00:00:00');
UPDATE umbracoNode SET path = '-1,' || id WHERE id > 0;
INSERT INTO cmsContentType (nodeId, alias, icon, thumbnail, description, isContainer, allowAtRoot) SELECT id, text, 'icon-user', 'folder.png', NULL, 0, 0 FROM umbracoNode WHERE text = 'Member';
INSERT INTO cmsContentType (nodeId, alias, icon, thumbnail, description, isContainer, allowAtRoot) SELECT id, text, 'icon-document', 'folder.png', NULL, 0, 1 FROM umbracoNode WHERE nodeObjectType = '4ea4382b-2f5a-4c2b-9587-ae9b3cf3602e';
INSERT INTO umbracoLanguage (languageISOCode, languageCultureName) VALUES ('en-US', 'en-US');
