SELECT Id, Name, Email FROM Users WHERE Id = @id;
