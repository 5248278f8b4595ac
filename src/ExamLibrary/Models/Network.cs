namespace IXRARIX.ExamLibrary.Models
{
    /// <summary>
    /// One network interface of the server; physical is 1 for a real NIC, primary is 1 for the
    /// NIC whose address the student scripts were written with.
    /// </summary>
    public class Network
    {
        public string id { get; set; }

        public string ip { get; set; }

        public string mac { get; set; }

        /// <summary>
        /// Description of the NIC; sname holds its short system name.
        /// </summary>
        public string name { get; set; }

        public string sname { get; set; }

        public int physical { get; set; }

        public int primary { get; set; }

        /// <summary>
        /// Relative download path of the students' script zip, set only on the primary NIC.
        /// </summary>
        public string batscriptZip { get; set; }
    }
}
