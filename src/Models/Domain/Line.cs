/*
 * Named line; its Users list pairs with User.Lines as a many-to-many link.
 */
namespace GalvaTia.Models.Domain
{
    public class Line
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public List<User> Users { get; set; } = new();
    }
}
