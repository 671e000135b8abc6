SELECT COUNT(*) FROM UserRoles ur JOIN Roles r ON r.Id = ur.RoleId WHERE r.Name = @role;
