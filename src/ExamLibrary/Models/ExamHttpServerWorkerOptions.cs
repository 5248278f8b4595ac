/*
 * Plain data classes that describe an exam server device: its identity, school, operating system,
 * CPU and RAM, workspace disk, reachable URIs and networks, and the teacher and student clients
 * tied to it. ServerDevice holds the other classes as properties. None of the classes does
 * anything beyond storing values.
 */
using System.Collections.Generic;
using LantaZa.SDK.Models;

namespace IXRARIX.ExamLibrary.Models
{
    public class ServerDevice
    {
        public string id { get; set; }

        public ExamSchool school { get; set; }

        public string deviceId { get; set; }

        public string userName { get; set; }

        public string name { get; set; }

        public string os { get; set; }

        public string bit { get; set; }

        public string arch { get; set; }

        public int cpu { get; set; }

        /// <summary>
        /// Each collection property starts as an empty instance, so code can add to a newly
        /// constructed device without checking for null first.
        /// </summary>
        public List<CPUInfo> cpuInfos { get; set; } = new List<CPUInfo>();

        public long ram { get; set; }

        public string remote { get; set; }

        public string region { get; set; }

        public string workspacePath { get; set; }

        public double workspaceFree { get; set; }

        public List<UriInfo> uris { get; set; } = new List<UriInfo>();

        public List<Network> networks { get; set; } = new List<Network>();

        /// <summary>
        /// These are HashSets, so each client id is kept only once; adding an id that is already
        /// present leaves the set unchanged.
        /// </summary>
        public HashSet<string> teacherClients { get; set; } = new HashSet<string>();

        public HashSet<string> studentClients { get; set; } = new HashSet<string>();
    }

    public class ExamSchool
    {
        public string id { get; set; }

        public string name { get; set; }

        public string picture { get; set; }

    }


    public class UriInfo
    {
        /// <summary>
        /// http | https
        /// </summary>
        public string protocol { get; set; }

        /// <summary>
        /// 80  | 65530
        /// </summary>
        public int port { get; set; }
    }
    public class CPUInfo
    {
        public string name { get; set; }
        public string hz { get; set; }

    }
}
