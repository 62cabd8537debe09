/*
 * Plain data holder for one logged user operation: who did it, when, what type, a description, the
 * result and the source IP, with strings defaulting to empty.
 */
namespace SteelPipeWeighingSystem.Models
{
    public class OperationLog
    {
        public int Id { get; set; }
        public DateTime CreateTime { get; set; }
        public string Username { get; set; } = "";
        public string OperationType { get; set; } = "";
        public string Description { get; set; } = "";
        public string Result { get; set; } = "";
        public string IpAddress { get; set; } = "";
    }
}
