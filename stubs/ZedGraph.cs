// Stand-in for the ZedGraph charting library, which no package registry here serves.
// The sources name only its namespace (using ZedGraph;) and none of its members, so the namespace is all it holds.
namespace ZedGraph
{
}
