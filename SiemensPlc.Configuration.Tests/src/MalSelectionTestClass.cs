/*
 * Plain IMalSelection implementation with settable properties, for building selection objects in
 * tests.
 */
using IPETRONIK.IPEmotion.Acquisition.MalApi;
using System.Collections.Generic;

namespace SiemensPlc.Configuration.Tests
{
  internal class MalSelectionTestClass : IMalSelection
  {
    public int MaxCount { get; set; }
    public string Name { get; set; }
    public List<IMalSelectionNode> SelectionNodeList { get; set; }
  }
}
