/*
 * Declares a callback type that receives a string array and returns nothing.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.Repository.Performer
{
    public delegate void TestCaseEvent(string[] orderedArray);
}
