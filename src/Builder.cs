/*
 * Builds the request objects that components enqueue. GetMethod joins the cmd strings of a system,
 * an interface and a method with dots, and GetParameter wraps one value in the Parameter subclass
 * chosen by its key. Both GetRequest overloads combine these, so the destination parameter always
 * comes first and any extra parameters follow in their given order.
 */
using System;
using System.Collections.Generic;

namespace VelteRia {
	public static class Builder {
		public static string GetMethod(SystemMap system, InterfaceMap @interface, MethodMap method) {
			return string.Format("{0}.{1}.{2}", system.cmd, @interface.cmd, method.cmd);
		}

		/// <summary>
		/// Each branch casts the boxed value to the type it expects, so the value's runtime type
		/// must match exactly: unboxing a boxed int as ushort throws. Keys not listed return null.
		/// </summary>
		public static Parameter GetParameter(ParamMap key, object value) {
            if (key == ParamMap.TARGET) {
				return new TargetParameter((string)value);
			} else if (key == ParamMap.GROUP) {
				return new GroupParameter((string)value);
			} else if (key == ParamMap.POSITION) {
				return new PositionParameter((ushort)value);
			} else if (key == ParamMap.TYPE) {
				return new TypeParameter((string)value);
			} else if (key == ParamMap.VALUE) {
				return new ValueParameter((ushort)value);
			} else if (key == ParamMap.DIRECTION) {
				return new DirectionParameter((string)value);
			} else if (key == ParamMap.NUM) {
				return new NumParameter((ushort)value);
			} else if (key == ParamMap.SEQ) {
				return new SeqParameter((ushort)value);
			}
            return null;
        }

		public static Request GetRequest(IMainProcess requester, ParamMap destinationType, string destinationID, SystemMap system, InterfaceMap @interface, MethodMap method) {
			List<Parameter> parameters = new List<Parameter>();
			string methodStr = GetMethod(system, @interface, method);
			// The destination ID is a string, so destinationType must be a key whose branch casts
			// to string, such as TARGET or GROUP.
			Parameter param = GetParameter(destinationType, destinationID);
			parameters.Add(param);
			return new Request(requester, methodStr, parameters);
		}

		public static Request GetRequest(IMainProcess requester, ParamMap destinationType, string destinationID, SystemMap system, InterfaceMap @interface, MethodMap method, List<Parameter> @params) {
			List<Parameter> parameters = new List<Parameter>();
			string methodStr = GetMethod(system, @interface, method);
			Parameter param = GetParameter(destinationType, destinationID);
			parameters.Add(param);
			foreach (Parameter parameter in @params) {
				parameters.Add(parameter);
			}
			return new Request(requester, methodStr, parameters);
		}
	}

	public class GroupListEventArgs : EventArgs {
		public List<GroupInfo> payload { get; set; }

		public GroupListEventArgs() {
			payload = new List<GroupInfo>();
		}

		public GroupListEventArgs(List<GroupInfo> payload) {
			this.payload = payload;
		}
	}
}
