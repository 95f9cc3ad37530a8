/*
 * Reads an XML task file and answers lookups over its tree of TASKFOLDER and TASK elements under
 * the AMTASKFILE root. A backslash-separated task path such as Folder\Sub\Task becomes an XPath
 * with one TASKFOLDER step per folder segment, ending on a TASK, with names compared in lowercase.
 * A task ID is searched for anywhere in the tree. Each public method loads the file afresh, so no
 * state is kept between calls, and failures surface as NoSuchTaskPathException.
 */
using System;
using System.Collections.Generic;
using System.Xml;


namespace AutoMate.Interpreter
{
    public class AtlFileInterrogator
    {
        // Builds an XPath string literal that stays valid when the value holds quotes.
        static string XPathLiteral(string value)
        {
            value = value ?? string.Empty;
            if (value.IndexOf('\'') < 0) return "'" + value + "'";
            if (value.IndexOf('"') < 0) return "\"" + value + "\"";
            // With both quote kinds present, a'b"c becomes concat('a',"'",'b"c'), so each
            // apostrophe closes the single-quoted piece and is emitted as its own double-quoted
            // piece.
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }

        static string XPathPartialFromTaskPath(string TaskPath)
        {
            string xpath = "/AMTASKFILE";
            string[] bits = TaskPath.Split(new char[] { '\\' });
            // Every segment except the last is a folder, so Folder\Sub\Task appends two TASKFOLDER
            // steps matching 'folder' then 'sub'. A path without backslashes yields just
            // /AMTASKFILE.
            for (int k = 0; k < (bits.Length - 1); k++)
                xpath = string.Format("{0}/TASKFOLDER[translate(@NAME, 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz')={1}]",
                        xpath, XPathLiteral(bits[k].ToLower()));
            return xpath;
        }
        /// <summary>
        /// Walks the children of node in document order. Each TASK is added as its folder prefix
        /// plus NAME, or as ID,prefix+NAME, and each TASKFOLDER is descended into with its NAME and
        /// a backslash appended, giving entries like Sub\Task or 7,Sub\Task.
        /// </summary>
        static void RecurseManagedTaskFolderForNames(XmlNode node, List<string> ManagedTaskList, string CurrentFolderPath, bool WithCommaDelimitedID)
        {
            foreach (XmlNode downNode in node)
            {
                if (string.Compare(downNode.Name, "TASK") == 0)
                {
                    string name = CurrentFolderPath + downNode.Attributes["NAME"].Value;
                    if (WithCommaDelimitedID) name = downNode.Attributes["ID"].Value + "," + name;

                    ManagedTaskList.Add(name);
                }
                if (string.Compare(downNode.Name, "TASKFOLDER") == 0)
                {
                    RecurseManagedTaskFolderForNames(downNode, ManagedTaskList, CurrentFolderPath + downNode.Attributes["NAME"].Value + "\\",
                                                     WithCommaDelimitedID);
                }
            }
        }

        static XmlDocument LoadAmlFile(string AtlFilePath)
        {
            XmlDocument doc = new XmlDocument();
            // Setting XmlResolver to null stops the load from fetching external DTDs or entities.
            // Any load error is rethrown as NoSuchTaskPathException with the original as its inner
            // exception.
            doc.XmlResolver = null;
            try
            {
                doc.Load(AtlFilePath);
            }
            catch (Exception e)
            {
                throw new NoSuchTaskPathException(string.Format("ATL file at {0} could not be found or loaded", AtlFilePath), e);
            }

            return doc;
        }

        static XmlNode GetTaskNodeFromTaskPath(XmlDocument doc, string TaskPath)
        {
            string[] bits = TaskPath.Split(new char[] { '\\' });

            string xpath = XPathPartialFromTaskPath(TaskPath);
            // The last segment names the TASK itself and is matched in the same lowercased way as
            // the folders.
            xpath = string.Format("{0}/TASK[translate(@NAME, 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz')={1}]",
                        xpath, XPathLiteral(bits[bits.Length - 1].ToLower()));

            XmlNode taskNode = null;
            try
            {
                // SelectSingleNode returns null when nothing matches, and only XPath evaluation
                // errors are wrapped here, so callers must check for null.
                taskNode = doc.SelectSingleNode(xpath);
            }
            catch (Exception e)
            {
                throw new NoSuchTaskPathException(string.Format("{0} TaskPath is not valid", TaskPath), e);
            }

            return taskNode;
        }

        // Raises an exception if task path is not found
        public static string GetTaskIdFromTaskPath(string AtlFilePath, string TaskPath)
        {
            XmlDocument doc = LoadAmlFile(AtlFilePath);
            XmlNode taskNode = GetTaskNodeFromTaskPath(doc, TaskPath);

            if (taskNode != null)
            {
                return taskNode.Attributes["ID"].Value;
            }
            else
                throw new NoSuchTaskPathException(string.Format("No  managed task named {0} exists", TaskPath), null);
        }

        public static List<string> GetManagedTaskNames(string AtlFilePath, bool WithCommaDelimitedID)
        {
            List<string> rv = new List<string>();

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.Load(AtlFilePath);
            }
            catch (Exception e)
            {
                throw new NoSuchTaskPathException(string.Format("ATL file at {0} could not be found or loaded", AtlFilePath), e);
            }
            string CurrentFolderPath = string.Empty;

            // Starting at the root element with an empty prefix lists top-level tasks by their
            // bare NAME.
            RecurseManagedTaskFolderForNames(doc.DocumentElement, rv, CurrentFolderPath, WithCommaDelimitedID);


            return rv;
        }

        // Raises an exception if task path is not found
        public static string GetTaskFilePathFromTaskPath(string AtlFilePath, string TaskPath)
        {
            XmlDocument doc = LoadAmlFile(AtlFilePath);
            XmlNode taskNode = GetTaskNodeFromTaskPath(doc, TaskPath);

            if (taskNode != null)
            {
                // Returns the FILENAME attribute as stored, without resolving it against the task
                // file's location.
                return taskNode.Attributes["FILENAME"].Value;
            }
            else
                throw new NoSuchTaskPathException(string.Format("No  managed task named {0} exists", TaskPath), null);
        }

        public static string GetTaskFilePathFromTaskId(string AtlFilePath, string TaskId)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.Load(AtlFilePath);
            }
            catch (Exception e)
            {
                throw new NoSuchTaskPathException(string.Format("ATL file at {0} could not be found or loaded", AtlFilePath), e);
            }

            // The // step searches TASK elements at any depth, and when several share the ID the
            // first in document order wins.
            string xpath = string.Format("//TASK[(@ID)={0}]", XPathLiteral(TaskId));

            XmlNode taskNode = null;
            try
            {
                taskNode = doc.SelectSingleNode(xpath);
            }
            catch (Exception e)
            {
                throw new NoSuchTaskPathException(string.Format("Task ID {0} is not valid", TaskId), e);
            }

            if (taskNode != null)
            {
                return taskNode.Attributes["FILENAME"].Value;
            }
            else
                throw new NoSuchTaskPathException(string.Format("Task ID {0} does not exist", TaskId), null);
        }
    }
}
