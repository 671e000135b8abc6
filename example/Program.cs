/*
 * Calls three stored procedures through DB<T> on the connection string given as the first
 * argument, then prints each user in role Reader, the user with id 3 and the number of users in
 * role Admin. A null Email prints as "(no email)".
 */
using System;
using System.Data.SqlClient;
using MinoTia.Security.Authorization.DataUtil;

public class User
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Email { get; set; }
}

public static class Program
{
    // args[0]: the connection string
    public static void Main(string[] args)
    {
        DB<User> users = new DB<User>(args[0]);
        foreach (User u in users.ExecuteReader("GetUsersInRole", new SqlParameter("@role", "Reader")))
            Console.WriteLine("Reader: {0} {1} {2}", u.Id, u.Name, u.Email ?? "(no email)");

        User one = users.ReadOne("GetUser", new SqlParameter("@id", 3));
        Console.WriteLine("User 3: {0} {1}", one.Name, one.Email);

        long admins = new DB<long>(args[0]).ExecuteScalar("CountUsersInRole", new SqlParameter("@role", "Admin"));
        Console.WriteLine("Admins: {0}", admins);
    }
}
