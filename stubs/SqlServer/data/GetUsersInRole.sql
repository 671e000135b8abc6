SELECT u.Id, u.Name, u.Email FROM Users u
JOIN UserRoles ur ON ur.UserId = u.Id JOIN Roles r ON r.Id = ur.RoleId
WHERE r.Name = @role ORDER BY u.Id;
