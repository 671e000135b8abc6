SELECT Id, Name, Email FROM Users ORDER BY Id;
