/*
 * Serializes a connectable model's outgoing connections into the repository as nested list
 * prototypes. ExportConnectionsForModel sorts the output connections by pin index.
 * GatherConnection walks forward from each one depth-first and records every path from the start
 * connection. Each path is stored through ExportConnectionList as a list of connection-part
 * prototype ids. ExportConnectionPart writes one connection's label and pin-label string ids plus
 * the id of the target pin's parent. The outer list of path-list ids is returned, or
 * UInt32.MaxValue when the model has no output connections.
 */
using System;
using System.IO;
using System.Linq;
using Elravo.ModelFramework;
using Elravo.ModelFramework.Utils;
using System.Collections.Generic;

namespace Elravo.Reporting.AccessExport.Bundles
{
    class ExportConnectionHelper
    {
        #region WRITE HELPER
      

        /// <summary>
        /// Returns the connection's prototype hash. Class data is built only when that hash is not
        /// yet registered, so a connection shared by several paths is written once and then reused.
        /// </summary>
        private static uint ExportConnectionPart(Connection aConnection)
        {
            uint hash = ExportDataHelper.GenerateUniqueConnectionId(aConnection.Id.ToString());
            Pin sourcePin = aConnection.SourcePin.Model;
            Pin targetPin = aConnection.TargetPin.Model;
            if (Repository.IsPrototypeRegistered(hash) == false)
            {
                Repository.CreatePrototype(hash, Repository.ConnectionPartClassId, Repository.InvalidTypeId);

                using (MemoryStream theStream = new MemoryStream())
                {
                    using (BinaryWriter theBinaryWriter = new BinaryWriter(theStream))
                    {
                        // UInt32.MaxValue marks an absent string. Each pin text id is followed by
                        // a byte that is 1 only when the id is set; the connection label has no
                        // such byte.
                        uint labelStringId = System.UInt32.MaxValue;
                        uint sourcePinTextId = System.UInt32.MaxValue;
                        uint targetPinTextId = System.UInt32.MaxValue;

                        // The source pin label is skipped for DualToInput connections, and the
                        // target pin label for DualToOutput connections.
                        if (string.IsNullOrEmpty(sourcePin.DisplayName) == false && (ConnectionHelper.GetConnectionType(aConnection) != ConnectionType.DualToInput))
                        {
                            sourcePinTextId = ExportDataHelper.RegisterString(sourcePin.Id.ToString() + "_Label", sourcePin.DisplayName);
                        }

                        if (string.IsNullOrEmpty(targetPin.DisplayName) == false && (ConnectionHelper.GetConnectionType(aConnection) != ConnectionType.DualToOutput))
                        {
                            targetPinTextId = ExportDataHelper.RegisterString(targetPin.Id.ToString() + "_Label", targetPin.DisplayName);
                        }

                        // Label is read through Length, so it must not be null here.
                        if (aConnection.Label.Length > 0)
                        {
                            labelStringId = ExportDataHelper.RegisterString(aConnection.Id + "_Label", aConnection.Label);
                        }

                        theBinaryWriter.Write(labelStringId);
                        theBinaryWriter.Write(sourcePinTextId);
                        theBinaryWriter.Write((Byte)(sourcePinTextId == UInt32.MaxValue ? 0 : 1));
                        theBinaryWriter.Write(targetPinTextId);
                        theBinaryWriter.Write((Byte)(targetPinTextId == UInt32.MaxValue ? 0 : 1));

                        // The parent id comes from GetModelId, so a parent that is not a
                        // DiagramItem yields UInt32.MaxValue. The byte 1 after it is written
                        // whatever that id is.
                        theBinaryWriter.Write(ExportDataHelper.GetModelId(targetPin.Parent));
                        theBinaryWriter.Write((byte)1);
                    }

                    Repository.StorePrototypeClassData(hash, theStream.ToArray());
                }
            }

            return hash;
        }

        /// <summary>
        /// Each entry is a connection-part hash followed by byte 1, and the stored count is the
        /// number of connections given.
        /// </summary>
        private static uint ExportConnectionList(List<Connection> aConnections, string aListName)
        {
            uint connListId = ExportDataHelper.GenerateListId(aListName);

            using (MemoryStream theConnectionStream = new MemoryStream())
            {
                using (BinaryWriter theBinaryWriter = new BinaryWriter(theConnectionStream))
                {
                    foreach (Connection theConnection in aConnections)
                    {
                        theBinaryWriter.Write(ExportConnectionPart(theConnection));
                        theBinaryWriter.Write((byte)1);
                    }
                }

                Repository.CreateListPrototype(connListId, theConnectionStream.ToArray(), (uint)aConnections.Count);
            }

            return connListId;
        }

        /// <summary>
        /// Depth-first walk in which aStack is the current path, and a copy of it is stored at each
        /// step, so every prefix of every path becomes its own list. For example, if A's target pin
        /// has outputs B and C, each with nothing after it, the result is [A], [A,B], [A,C].
        /// </summary>
        private static void GatherConnection(Connection aConnection, List<List<Connection>> aAllConnections, List<Connection> aStack)
        {
            // A connection already on the path closes a loop, so the walk ends there.
            if (aStack.Contains(aConnection))
                return;

            aStack.Add(aConnection);

            aAllConnections.Add(new List<Connection>(aStack));

            List<Connection> connections = ConnectionHelper.GetConnections(aConnection.TargetPin.Model, ConnectionHelper.Directions.Output);
            if (connections.Count > 0)
            {
                foreach (Connection connection in connections)
                {
                    GatherConnection(connection, aAllConnections, aStack);
                }
            }
            // Popping after visiting the children keeps aStack equal to the path from the start
            // connection to the current one.
            aStack.RemoveAt(aStack.Count - 1);
        }

        public static uint ExportConnectionsForModel(ConnectableModel aModel)
        {
            uint connectionsList = ExportDataHelper.GenerateListId(aModel.Id + "_Connections");
            List<Connection> connections = ConnectionHelper.GetConnections(aModel, ConnectionHelper.Directions.Output);
            List<Connection> sortedConnections = ConnectionHelper.GetCopySortedByPinIndex(connections, PinType.Output);

            // With no output connections the list is not created and UInt32.MaxValue is returned.
            // ExportConnectableClassData then writes it with a 0 flag byte.
            if (sortedConnections.Count == 0)
            {
                return UInt32.MaxValue;
            }

            using (MemoryStream theConnectionsStream = new MemoryStream())
            {
                uint connectionListCount = 0;
                using (BinaryWriter theBinaryWriter = new BinaryWriter(theConnectionsStream))
                {
                    List<List<Connection>> treeList = new List<List<Connection>>();
                    foreach (Connection connection in sortedConnections)
                    {
                        // Each start connection gets a fresh stack, while all of their paths
                        // collect in the same treeList.
                        List<Connection> stack = new List<Connection>();
                        GatherConnection(connection, treeList, stack);
                    }

                    foreach (var connectionList in treeList)
                    {
                        // Path lists are named from the model id plus a running index ("_0", "_1",
                        // and so on). Each entry is the path list id followed by byte 3.
                        theBinaryWriter.Write(ExportConnectionList(connectionList, aModel.Id + "_" + connectionListCount));
                        theBinaryWriter.Write((byte)3);
                        connectionListCount++;
                    }
                }

               // The count is the total number of paths gathered over all start connections.
               Repository.CreateListPrototype(connectionsList, theConnectionsStream.ToArray(), connectionListCount);
            }

            return connectionsList;
        }

        #endregion
    }
}
