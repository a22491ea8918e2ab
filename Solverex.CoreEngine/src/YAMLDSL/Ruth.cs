/*
 * Converts arrays of AbstractNode to and from a fixed, indentation-based YAML-like text, then
 * resolves nodes and decorators to reflection members. Serialize writes each node as a "- Name:"
 * entry with Target and optional Attributes and Decorators, using two-space steps. Deserialize
 * reads that shape back by comparing each line's leading whitespace with the line that opened the
 * current block. FindCallable and FindType then match a node's Target or a decorator's Type
 * against a caller-supplied list of types. They choose constructors or methods whose parameter
 * types equal the types inferred from the attribute value strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Solverex.CoreEngine.Serialization.ZoraParser.Node;
using Solverex.Core.Helpers;

namespace Solverex.CoreEngine.YAMLDSL
{
    /// <summary>
    /// `Ruth` - Solverex craftsperson - Hand-crafted assets.
    /// Hand-crafted data processing.
    /// </summary>
    public class Ruth
    {
        #region Serialization

        /// <summary>
        /// Indentation is fixed: node keys at 2 spaces, attribute entries and "- Type:" at 4, a
        /// decorator's Attributes header at 6 and its entries at 8, which is the nesting
        /// Deserialize expects. Null or empty Attributes and Decorators are left out, and an empty
        /// nodes array yields an empty string.
        /// </summary>
        public static string Serialize(AbstractNode[] nodes)
        {
            var builder = new StringBuilder();

            foreach (var node in nodes)
            {
                builder.AppendLineLf($"- Name: {node.Name}");
                builder.AppendLineLf($"  Target: {node.Target}");

                if (node.Attributes != null && node.Attributes.Count > 0)
                {
                    builder.AppendLineLf("  Attributes:");
                    foreach (var attribute in node.Attributes)
                    {
                        // Keys and values are written unquoted, and Deserialize splits each entry
                        // at its first colon, so a colon can appear in the value but not in the
                        // key.
                        builder.AppendLineLf($"    {attribute.Key}: {attribute.Value}");
                    }
                }

                if (node.Decorators != null && node.Decorators.Length > 0)
                {
                    builder.AppendLineLf("  Decorators:");
                    foreach (var decorator in node.Decorators)
                    {
                        builder.AppendLineLf($"    - Type: {decorator.Type}");
                        if (decorator.Attributes != null && decorator.Attributes.Count > 0)
                        {
                            builder.AppendLineLf("      Attributes:");
                            foreach (var attribute in decorator.Attributes)
                            {
                                builder.AppendLineLf($"        {attribute.Key}: {attribute.Value}");
                            }
                        }
                    }
                }
            }

            return builder.ToString();
        }

        #endregion

        #region Deserialization

        /// <summary>
        /// A single cursor i is shared by every nested loop. Each block loop stops, without
        /// consuming, at the first line not indented deeper than the line that opened the block, so
        /// the enclosing loop re-examines that line. Text with no "- Name:" line gives an empty
        /// array.
        /// </summary>
        public static AbstractNode[] Deserialize(string yaml)
        {
            var nodes = new List<AbstractNode>();
            // Splitting on both characters with empty entries removed handles LF and CRLF alike
            // and drops blank lines. Lines holding only spaces remain and count as indented.
            var lines = yaml.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            int i = 0;
            while (i < lines.Length)
            {
                var line = lines[i];
                var trimmedLine = line.TrimStart();
                // Indentation is the count of leading whitespace characters, so a tab counts the
                // same as one space.
                var indentLevel = line.Length - trimmedLine.Length;

                // Reading: - Name: String.Concat
                if (trimmedLine.StartsWith("- Name:"))
                {
                    // The node is added before its body is read and starts with empty collections,
                    // so a node without Attributes or Decorators sections still has non-null ones
                    // for FindCallable.
                    var node = new AbstractNode { Attributes = [], Decorators = [], };
                    nodes.Add(node);
                    node.Name = trimmedLine.Substring("- Name:".Length).Trim();
                    i++;

                    while (i < lines.Length)
                    {
                        line = lines[i];
                        trimmedLine = line.TrimStart();
                        var currentIndentLevel = line.Length - trimmedLine.Length;

                        // With Serialize's output, "- Name: X" has indent 0, so "  Target: T" at 2
                        // belongs to it. The next "- Name:" at 0 ends the node and is left for the
                        // outer loop.
                        if (currentIndentLevel <= indentLevel)
                        {
                            break; // End of current node
                        }
                        else if (trimmedLine.StartsWith("Target:"))
                        {
                            node.Target = trimmedLine.Substring("Target:".Length).Trim();
                            i++;
                        }
                        else if (trimmedLine.StartsWith("Attributes:"))
                        {
                            // A repeated Attributes section replaces the earlier one rather than
                            // merging with it.
                            node.Attributes = [];
                            i++;

                            while (i < lines.Length)
                            {
                                line = lines[i];
                                trimmedLine = line.TrimStart();
                                var attributesIndentLevel = line.Length - trimmedLine.Length;

                                // Entries must be deeper than the "Attributes:" line itself, so a
                                // sibling "  Decorators:" at the same depth closes this block.
                                if (attributesIndentLevel <= currentIndentLevel)
                                {
                                    break; // End of attributes
                                }
                                else
                                {
                                    var colonIndex = trimmedLine.IndexOf(':');
                                    // Lines with no colon, or starting with one, are consumed but
                                    // ignored, and a repeated key keeps its last value.
                                    if (colonIndex > 0)
                                    {
                                        var key = trimmedLine.Substring(0, colonIndex).Trim();
                                        var value = trimmedLine.Substring(colonIndex + 1).Trim();
                                        node.Attributes[key] = value;
                                    }
                                    i++;
                                }
                            }
                        }
                        else if (trimmedLine.StartsWith("Decorators:"))
                        {
                            // The array is assigned only after the block ends, so a second
                            // Decorators section also replaces the first.
                            var decorators = new List<AbstractDecorator>();
                            i++;

                            while (i < lines.Length)
                            {
                                line = lines[i];
                                trimmedLine = line.TrimStart();
                                var decoratorsIndentLevel = line.Length - trimmedLine.Length;

                                if (decoratorsIndentLevel <= currentIndentLevel)
                                {
                                    break; // End of decorators
                                }
                                else if (trimmedLine.StartsWith("- Type:"))
                                {
                                    var decorator = new AbstractDecorator
                                    {
                                        Attributes = [],
                                        Type = trimmedLine.Substring("- Type:".Length).Trim()
                                    };
                                    decorators.Add(decorator);
                                    i++;

                                    while (i < lines.Length)
                                    {
                                        line = lines[i];
                                        trimmedLine = line.TrimStart();
                                        var decoratorIndentLevel = line.Length - trimmedLine.Length;

                                        // A decorator's body is every following line deeper than
                                        // its "- Type:" line. Serialize writes "- Type:" at 4, the
                                        // header at 6 and entries at 8.
                                        if (decoratorIndentLevel <= decoratorsIndentLevel)
                                        {
                                            break; // End of current decorator
                                        }
                                        else if (trimmedLine.StartsWith("Attributes:"))
                                        {
                                            // Unlike the node's section, the dictionary is not
                                            // reset here, so repeated Attributes sections under
                                            // one decorator add to the same entries.
                                            i++;

                                            while (i < lines.Length)
                                            {
                                                line = lines[i];
                                                trimmedLine = line.TrimStart();
                                                var attributesIndentLevel = line.Length - trimmedLine.Length;

                                                // The comparison is with the indent of the
                                                // decorator's "Attributes:" line, so any entry at
                                                // that depth or shallower ends the section.
                                                if (attributesIndentLevel <= decoratorIndentLevel)
                                                {
                                                    break; // End of attributes
                                                }
                                                else
                                                {
                                                    var colonIndex = trimmedLine.IndexOf(':');
                                                    if (colonIndex > 0)
                                                    {
                                                        var key = trimmedLine.Substring(0, colonIndex).Trim();
                                                        var value = trimmedLine.Substring(colonIndex + 1).Trim();
                                                        decorator.Attributes[key] = value;
                                                    }
                                                    i++;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            i++;
                                        }
                                    }
                                }
                                else
                                {
                                    i++;
                                }
                            }

                            node.Decorators = decorators.ToArray();
                        }
                        else
                        {
                            // Any other deeper line in a node body, including a nested "- Name:",
                            // is skipped without effect.
                            i++;
                        }
                    }
                }
                else
                {
                    i++;
                }
            }

            return nodes.ToArray();
        }

        #endregion

        /// <summary>
        /// Holds one parsed entry. Its Attributes also act as the argument list whose values decide
        /// which overload FindCallable picks.
        /// </summary>
        public sealed class AbstractNode
        {
            public string Name { get; set; }
            public string Target { get; set; }
            public Dictionary<string, string> Attributes { get; set; }
            public AbstractDecorator[] Decorators { get; set; }

            /// <summary>
            /// Target must split on '.' into exactly two parts; anything else matches nothing. The
            /// first type whose simple Name equals the class part, ignoring case, and the first
            /// fitting member in it win. The method returns null if nothing fits.
            /// </summary>
            public Callable FindCallable(Type[] searchList)
            {
                foreach (var type in searchList)
                {
                    var parts = Target.Split('.');
                    if (parts.Length == 2)
                    {
                        var className = parts[0];
                        var methodName = parts[1];

                        if (type.Name.Equals(className, StringComparison.OrdinalIgnoreCase))
                        {
                            // A member part equal to the class part selects a constructor. This
                            // test is case-sensitive while the class match is not, so "foo.Foo"
                            // against type Foo looks for a method named Foo instead.
                            if (methodName == className)
                            {
                                // Constructor
                                var constructors = type.GetConstructors();
                                // GetConstructors() yields only public instance constructors,
                                // tried in the order reflection returns them.
                                foreach (var constructor in constructors)
                                {
                                    if (ParametersMatch(constructor.GetParameters()))
                                    {
                                        return new Callable(constructor);
                                    }
                                }
                            }
                            else
                            {
                                // Method
                                var methods = type.GetMethods();
                                // GetMethods() includes public static and inherited methods. The
                                // name is compared ignoring case, so only ParametersMatch tells
                                // overloads apart.
                                foreach (var method in methods)
                                {
                                    if (method.Name.Equals(methodName, StringComparison.OrdinalIgnoreCase) && ParametersMatch(method.GetParameters()))
                                    {
                                        return new Callable(method);
                                    }
                                }
                            }
                        }
                    }
                }
                return null;
            }

            private bool ParametersMatch(System.Reflection.ParameterInfo[] parameters)
            {
                // Parameters are paired with attributes by position in the dictionary's
                // enumeration order, and keys are never compared with parameter names. Types must
                // be exactly equal, so a double parameter rejects "3" (inferred int), and a long
                // or object parameter never matches.
                if (parameters.Length != Attributes.Count) return false;

                int i = 0;
                foreach (var attribute in Attributes)
                {
                    var expectedType = parameters[i].ParameterType;
                    var actualType = GetTypeFromString(attribute.Value);
                    if (expectedType != actualType) return false;
                    i++;
                }

                return true;
            }

            /// <summary>
            /// Inference tries int, then double, then bool. So "42" is int, "4.2" is double, "True"
            /// is bool (bool.TryParse ignores case) and "abc" is string. The parses use the current
            /// culture.
            /// </summary>
            private Type GetTypeFromString(string value)
            {
                if (int.TryParse(value, out _)) return typeof(int);
                if (double.TryParse(value, out _)) return typeof(double);
                if (bool.TryParse(value, out _)) return typeof(bool);
                return typeof(string); // Default to string
            }
        }

        public sealed class AbstractDecorator
        {
            public string Type { get; set; }
            public Dictionary<string, string> Attributes { get; set; }

            /// <summary>
            /// Returns the first type whose Name equals Type exactly (case-sensitive, unlike
            /// FindCallable) and that has a public constructor fitting the attributes by the same
            /// positional inference. It returns the type rather than the constructor, or null when
            /// none fits.
            /// </summary>
            public Type FindType(Type[] searchList)
            {
                foreach (var type in searchList)
                {
                    if (type.Name == Type)
                    {
                        var constructors = type.GetConstructors();
                        foreach (var constructor in constructors)
                        {
                            var constructorParameters = constructor.GetParameters();
                            if (constructorParameters.Length == Attributes.Count)
                            {
                                bool allParametersMatch = true;
                                int i = 0;
                                foreach (var attribute in Attributes)
                                {
                                    var expectedType = constructorParameters[i].ParameterType;
                                    var actualType = GetTypeFromString(attribute.Value);
                                    if (expectedType != actualType)
                                    {
                                        allParametersMatch = false;
                                        break;
                                    }
                                    i++;
                                }
                                if (allParametersMatch)
                                {
                                    return type;
                                }
                            }
                        }
                    }
                }
                return null;
            }

            /// <summary>
            /// This duplicates AbstractNode's inference order. Changing only one copy would make
            /// decorators and nodes infer attribute types differently.
            /// </summary>
            private Type GetTypeFromString(string value)
            {
                if (int.TryParse(value, out _)) return typeof(int);
                if (double.TryParse(value, out _)) return typeof(double);
                if (bool.TryParse(value, out _)) return typeof(bool);
                return typeof(string); // Default to string
            }
        }
    }
}
