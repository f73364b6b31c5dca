public class ApiResponse
{
    public string Status { get; set; }
    public string Username { get; set; }
    public string Email { get; set; }
    public string Skin { get; set; }
    public string InviteUrl { get; set; }
}
