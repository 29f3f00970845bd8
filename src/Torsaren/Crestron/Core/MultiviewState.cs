/*
 * Holds multiview sources, preview, layouts and outputs as JSON arrays, and canvases as one
 * object, all starting empty.
 */
using System;

namespace Torsaren.Crestron.Core
{
    public sealed class MultiviewState
    {
        public JsonValue Sources=JsonValue.Array();
        public JsonValue Preview=JsonValue.Array();
        public JsonValue Layouts=JsonValue.Array();
        public JsonValue Outputs=JsonValue.Array();
        public JsonValue Canvases=JsonValue.Object();
    }
}
