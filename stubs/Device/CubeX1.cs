// Stand-in for the CubeX1 device family: its HTTP/JSON API over the state document. It is not a device.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;

namespace DeviceStandIn
{
    /// <summary>
    /// The CUBE X1 matrix under /api/cube/v2. State: "users", "sessions" (open tokens), "version",
    /// "sn", "name", "cpu", "mem", "cpu_temp", "running_time", "prepare_pull", "network", "main",
    /// "inputs" (the sources) and "panels" (each with "inputs" as source ids, "outputs" and
    /// "templates"; template ids are unique over all panels).
    /// </summary>
    public sealed class CubeX1Device : Family
    {
        private const string Root = "/api/cube/v2/";
        private const string NotFoundCode = "30001";
        private const string LockedCode = "30002";
        private const string BadValueCode = "30003";
        private readonly Stopwatch _running = Stopwatch.StartNew();

        public CubeX1Device(JsonObject state) : base(state)
        {
            Post(Root + "user/login", Login, open: true);
            Get(Root + "server/version", delegate(Request r) { return Ok(new JsonObject { ["version"] = Clone(State["version"]), ["sn"] = Clone(State["sn"]) }); });
            Get(Root + "server/device/name/query", delegate(Request r) { return Ok(new JsonObject { ["name"] = Clone(State["name"]) }); });
            Get(Root + "system/info", SystemInfo);
            Get(Root + "resource/input/all", delegate(Request r) { return Ok(Clone(State["inputs"])); });
            Get(Root + "network/all", delegate(Request r) { return Ok(Clone(State["network"])); });
            Get(Root + "server/main/query", delegate(Request r) { return Ok(Clone(State["main"])); });
            Get(Root + "panel/all", PanelList);
            Get(Root + "panel/detail", PanelDetail);
            Get(Root + "server/stream/query", delegate(Request r) { return Ok(new JsonObject { ["prepare_pull"] = Clone(State["prepare_pull"]) }); });
            Post(Root + "server/stream/set", SetPreparePull);
            Post(Root + "panel/output/input", Route);
            Post(Root + "panel/output/lock", Lock);
            Post(Root + "template/add", TemplateAdd);
            Post(Root + "template/save", TemplateSave);
            Post(Root + "template/save-as", TemplateSaveAs);
            Post(Root + "template/switch", TemplateSwitch);
            Post(Root + "template/del", TemplateDelete);
        }

        protected override bool Authorized(Request request)
        {
            string header = request.Header("Authorization");
            if (header == null || !header.StartsWith("Bearer ", StringComparison.Ordinal))
            {
                return false;
            }
            return IsToken(header.Substring("Bearer ".Length));
        }

        /// <summary>A missing or wrong token, or one whose session the state no longer holds, gets code 10005.</summary>
        protected override Reply AuthFailure()
        {
            return Fail("10005");
        }

        /// <summary>Form fields username and password; a wrong pair gets HTTP 401 with code 10002.</summary>
        private Reply Login(Request request)
        {
            Dictionary<string, StringValues> form = QueryHelpers.ParseQuery(request.RawBody);
            StringValues user, password;
            form.TryGetValue("username", out user);
            form.TryGetValue("password", out password);
            if (!CheckLogin(user.ToString(), password.ToString()))
            {
                return Fail("10002", 401);
            }
            string token = NewToken();
            return Reply.Json(new JsonObject { ["access_token"] = token });
        }

        private Reply SystemInfo(Request request)
        {
            int outputs = 0, badOutputs = 0, badInputs = 0;
            foreach (JsonNode panel in Panels())
            {
                foreach (JsonNode output in panel["outputs"].AsArray())
                {
                    outputs++;
                    if (!(bool)output["online"])
                    {
                        badOutputs++;
                    }
                }
            }
            JsonArray inputs = State["inputs"].AsArray();
            foreach (JsonNode input in inputs)
            {
                if (!(bool)input["available"])
                {
                    badInputs++;
                }
            }
            return Ok(new JsonObject
            {
                ["cpu"] = Clone(State["cpu"]),
                ["mem"] = Clone(State["mem"]),
                ["cpu_temp"] = new JsonObject { ["c"] = Clone(State["cpu_temp"]) },
                ["system_running_time"] = (long)State["running_time"] + (long)_running.Elapsed.TotalSeconds,
                ["input_src_num"] = inputs.Count,
                ["output_num"] = outputs,
                ["abnormal_input_src_num"] = badInputs,
                ["abnormal_output_num"] = badOutputs
            });
        }

        private Reply PanelList(Request request)
        {
            JsonArray list = new JsonArray();
            foreach (JsonNode panel in Panels())
            {
                list.Add(new JsonObject { ["id"] = Clone(panel["id"]), ["name"] = Clone(panel["name"]), ["enable"] = Clone(panel["enable"]) });
            }
            return Ok(new JsonObject { ["panels"] = list });
        }

        /// <summary>The panel named by the query's id, its inputs filled in from the sources.</summary>
        private Reply PanelDetail(Request request)
        {
            int id;
            JsonNode panel = int.TryParse(request.Query("id"), out id) ? FindPanel(id) : null;
            if (panel == null)
            {
                return Fail(NotFoundCode);
            }
            JsonArray inputs = new JsonArray();
            foreach (JsonNode inputId in panel["inputs"].AsArray())
            {
                JsonNode input = Find(State["inputs"], (int)inputId);
                inputs.Add(new JsonObject
                {
                    ["id"] = Clone(input["id"]),
                    ["name"] = Clone(input["name"]),
                    ["alias"] = Clone(input["alias"]),
                    ["available"] = Clone(input["available"]),
                    ["d_ip"] = Clone(input["d_ip"])
                });
            }
            return Ok(new JsonObject
            {
                ["id"] = id,
                ["name"] = Clone(panel["name"]),
                ["panel_inputs"] = inputs,
                ["panel_outputs"] = Clone(panel["outputs"]),
                ["panel_templates"] = Clone(panel["templates"])
            });
        }

        private Reply SetPreparePull(Request request)
        {
            bool value;
            if (!Boolean(request.BodyObject["prepare_pull"], out value))
            {
                return Fail(BadValueCode);
            }
            State["prepare_pull"] = value;
            return Ok(new JsonObject { ["prepare_pull"] = value });
        }

        /// <summary>Routes an input of the panel to an output; a null input clears it. Locked outputs refuse.</summary>
        private Reply Route(Request request)
        {
            JsonObject body = request.BodyObject;
            JsonNode panel = FindPanel(Whole(body["id"]));
            JsonNode output = panel == null ? null : Find(panel["outputs"], Whole(body["output_id"]));
            if (output == null || !body.ContainsKey("input_id"))
            {
                return Fail(NotFoundCode);
            }
            JsonNode input = body["input_id"];
            if (input != null && !Contains(panel["inputs"].AsArray(), Whole(input)))
            {
                return Fail(NotFoundCode);
            }
            if ((bool)output["lock"])
            {
                return Fail(LockedCode);
            }
            output["input_id"] = input == null ? null : Whole(input);
            return Ok(Clone(output));
        }

        private Reply Lock(Request request)
        {
            JsonObject body = request.BodyObject;
            JsonNode panel = FindPanel(Whole(body["id"]));
            JsonNode output = panel == null ? null : Find(panel["outputs"], Whole(body["output_id"]));
            bool locked;
            if (output == null)
            {
                return Fail(NotFoundCode);
            }
            if (!Boolean(body["lock"], out locked))
            {
                return Fail(BadValueCode);
            }
            output["lock"] = locked;
            return Ok(Clone(output));
        }

        /// <summary>Adds a template to the panel with the next free id over all panels.</summary>
        private Reply TemplateAdd(Request request)
        {
            JsonObject body = request.BodyObject;
            JsonNode panel = FindPanel(Whole(body["id"]));
            string name = (string)body["name"];
            if (panel == null || string.IsNullOrWhiteSpace(name))
            {
                return Fail(panel == null ? NotFoundCode : BadValueCode);
            }
            return Ok(AddTemplate(panel, name));
        }

        private Reply TemplateSave(Request request)
        {
            JsonNode template;
            return FindTemplate(Whole(request.BodyObject["id"]), out template) == null ? Fail(NotFoundCode) : Ok(Clone(template));
        }

        /// <summary>Adds a copy, named as asked, to the panel that holds the template.</summary>
        private Reply TemplateSaveAs(Request request)
        {
            JsonObject body = request.BodyObject;
            JsonNode template;
            JsonNode panel = FindTemplate(Whole(body["id"]), out template);
            string name = (string)body["name"];
            if (panel == null || string.IsNullOrWhiteSpace(name))
            {
                return Fail(panel == null ? NotFoundCode : BadValueCode);
            }
            return Ok(AddTemplate(panel, name));
        }

        /// <summary>Makes the template the panel's started one; the others stop.</summary>
        private Reply TemplateSwitch(Request request)
        {
            JsonObject body = request.BodyObject;
            JsonNode panel = FindPanel(Whole(body["id"]));
            JsonNode chosen = panel == null ? null : Find(panel["templates"], Whole(body["switch_id"]));
            if (chosen == null)
            {
                return Fail(NotFoundCode);
            }
            foreach (JsonNode template in panel["templates"].AsArray())
            {
                template["start"] = template == chosen;
            }
            return Ok(Clone(chosen));
        }

        private Reply TemplateDelete(Request request)
        {
            JsonNode template;
            JsonNode panel = FindTemplate(Whole(request.BodyObject["id"]), out template);
            if (panel == null)
            {
                return Fail(NotFoundCode);
            }
            panel["templates"].AsArray().Remove(template);
            return Ok(null);
        }

        private JsonNode AddTemplate(JsonNode panel, string name)
        {
            int next = 1;
            foreach (JsonNode other in Panels())
            {
                foreach (JsonNode template in other["templates"].AsArray())
                {
                    next = Math.Max(next, (int)template["id"] + 1);
                }
            }
            JsonObject added = new JsonObject { ["id"] = next, ["name"] = name, ["start"] = false };
            panel["templates"].AsArray().Add(added);
            return Clone(added);
        }

        private JsonArray Panels()
        {
            return State["panels"].AsArray();
        }

        private JsonNode FindPanel(int id)
        {
            return Find(State["panels"], id);
        }

        /// <summary>The panel holding the template (or null), and the template itself.</summary>
        private JsonNode FindTemplate(int id, out JsonNode template)
        {
            foreach (JsonNode panel in Panels())
            {
                template = Find(panel["templates"], id);
                if (template != null)
                {
                    return panel;
                }
            }
            template = null;
            return null;
        }

        private static JsonNode Find(JsonNode list, int id)
        {
            foreach (JsonNode item in list.AsArray())
            {
                if ((int)item["id"] == id)
                {
                    return item;
                }
            }
            return null;
        }

        private static bool Contains(JsonArray ids, int id)
        {
            foreach (JsonNode item in ids)
            {
                if ((int)item == id)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>A whole number from the body, or 0 when it is missing or not one.</summary>
        private static int Whole(JsonNode node)
        {
            int value;
            JsonValue number = node as JsonValue;
            return number != null && number.TryGetValue(out value) ? value : 0;
        }

        private static bool Boolean(JsonNode node, out bool value)
        {
            JsonValue flag = node as JsonValue;
            value = false;
            return flag != null && flag.TryGetValue(out value);
        }

        private static Reply Ok(JsonNode msg)
        {
            return Reply.Json(new JsonObject { ["result"] = "ok", ["msg"] = msg });
        }

        private static Reply Fail(string code, int status = 200)
        {
            return Reply.Json(new JsonObject { ["result"] = "fail", ["error"] = new JsonObject { ["code"] = code } }, status);
        }
    }
}
