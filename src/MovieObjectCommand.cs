/*
 * Represents one movie-object command as three 32-bit values that can be edited, serialized to XML
 * and written out by Mux, plus an empty extension-data class. A command always takes 12 bytes:
 * operation code, then destination operand, then source operand.
 */
using System.Xml.Serialization;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Muxer
{
    namespace MovieObject
    {
        /// <summary>
        /// Each property maps to one 32-bit word in the output. The PropertyOrder values 10, 20 and
        /// 30 follow the order in which Mux writes them.
        /// </summary>
        [TypeConverterAttribute(typeof(Muxer.ObjectEditorAttributes.PropertySorter))]
        public class MovieObjectFileMovieObjectsMovieObjectCommand : Muxer.ObjectEditorAttributes.FilterablePropertyBase, Muxer.ObjectEditorAttributes.IMuxer
        {
            private uint operation_codeField;
            
            private uint destination_operandField;
            
            private uint source_operandField;

            [Muxer.ObjectEditorAttributes.PropertyOrder(10)]
            public uint operation_code
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    return this.operation_codeField;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    this.operation_codeField = value;
                }
            }

            [Muxer.ObjectEditorAttributes.PropertyOrder(20)]
            public uint destination_operand
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    return this.destination_operandField;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    this.destination_operandField = value;
                }
            }

            [Muxer.ObjectEditorAttributes.PropertyOrder(30)]
            public uint source_operand
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    return this.source_operandField;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    this.source_operandField = value;
                }
            }

            /// <summary>
            /// Writes a fixed 12-byte record with no length field, so commands are located purely
            /// by position. Changing a width or the order shifts every following command.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Mux(Muxer.Utils.MyBitWriter bw)
            {
                bw.SetBits(operation_code, 32);
                bw.SetBits(destination_operand, 32);
                bw.SetBits(source_operand, 32);
            }
        }
        /// <summary>
        /// Has no members and, unlike the command class, does not implement IMuxer, so it has no
        /// Mux of its own.
        /// </summary>
        [TypeConverterAttribute(typeof(Muxer.ObjectEditorAttributes.PropertySorter))]
        public class MovieObjectFileExtensionData : Muxer.ObjectEditorAttributes.FilterablePropertyBase
        {
        }
    }
}
