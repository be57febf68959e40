namespace WindowsFormsApplication1
{
    /// <summary>
    /// The name-entry dialog of NewServer, titled for a pet's name.
    /// </summary>
    public class NewPet : NewServer
    {
        public NewPet()
        {
            Text = "New Pet";
        }
    }
}
