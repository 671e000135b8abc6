CREATE TABLE Users (Id INT PRIMARY KEY, Name NVARCHAR(50) NOT NULL, Email NVARCHAR(100));
CREATE TABLE Roles (Id INT PRIMARY KEY, Name NVARCHAR(50) NOT NULL);
CREATE TABLE UserRoles (UserId INT NOT NULL, RoleId INT NOT NULL);
INSERT INTO Users VALUES (1, 'alice', 'alice@example.org'), (2, 'bob', NULL), (3, 'carol', 'carol@example.org');
INSERT INTO Roles VALUES (1, 'Admin'), (2, 'Reader');
INSERT INTO UserRoles VALUES (1, 1), (1, 2), (2, 2), (3, 2);
