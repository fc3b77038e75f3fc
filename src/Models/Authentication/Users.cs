/*
 * Holds a user name and password as plain strings.
 */
namespace MelveFen.Models.Authentication;
public class Users
  {
      public string Name { get; set; }
      public string Password { get; set; }
  }
