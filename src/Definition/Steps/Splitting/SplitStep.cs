/*
 * Describes a split step that names a Column of one Source, carries SplitOptions and an optional
 * TableTarget, and acts as both source and target step. Every constructor assigns a fresh Uuid and
 * default options. Cloning keeps the Uuid and calls Clone on the nested options, source and
 * target.
 */
using System;
using System.Collections.Generic;

namespace Calsafen.ETL.Lib.Definition.Steps.Splitting
{
    public class SplitStep: ISourceStep, ITargetStep, ICloneable<SplitStep>
    {
        public SplitStep()
        {
            // Each new instance gets its own random Uuid, while clones keep the original's Uuid
            // instead.
            Uuid = Guid.NewGuid();
            Options = new SplitOptions();
        }

        public SplitStep(int id) : this()
        {
            this.Id = id;
        }

        public SplitStep(int id, string name):this(id)
        {
            this.Name = name;
        }

        public int Id { get; set; }
        public Guid? Uuid { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public StepType Type => StepType.Split;

        public IEnumerable<Source.Source?> EnumerateDependencies()
        {
            // Yields exactly one element even when Source is null, so callers must handle a null
            // dependency.
            yield return this.Source; 
        }

        public Source.Source? Source { get; set; }
        public string? Column { get; set; }
        public SplitOptions? Options { get; set; }

        public Target.TableTarget? Target { get; set; }
        public bool PreferVirtualOutput { get; set; }

        IStep ICloneable<IStep>.Clone()
        {
            return Clone();
        }

        /// <summary>
        /// Copies every property but takes the id from the caller; nested objects are cloned only
        /// when non-null, and the Uuid is shared with the original.
        /// </summary>
        IStep IStep.Clone(int newId)
        {
            var step = new SplitStep() { 
                 Uuid = this.Uuid, 
                 Options = this.Options?.Clone(),
                 Source = this.Source?.Clone(),
                 Column = this.Column,
                 Description = this.Description,
                 Target = this.Target?.Clone(),
                 Name = this.Name,
                 Id = newId,
                 PreferVirtualOutput = this.PreferVirtualOutput
            };

            return step;
        }

        public SplitStep Clone()
        {
            // Reuses the explicit IStep clone with the current Id, so the copy matches in both Id
            // and Uuid.
            return (SplitStep)((IStep)this).Clone(Id);
        }

        public override string ToString()
        {
            // Includes the Uuid when present; without it the name is quoted instead.
            return this.Uuid != null ? $"[split {Id}][uuid {Uuid}]: {Name}, {this.Source}->{this.Target}" :
                $"[split {Id}]: '{Name}', {this.Source}->{this.Target}";
        }
    }
}
