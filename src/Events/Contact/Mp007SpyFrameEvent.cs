using System;
using System.Text;
using TelsaTra.Mp007.Enums;

namespace TelsaTra.Mp007.Events.Contact
{
    /// <summary>
    /// A frame event that carries the contact interface it was captured on.
    /// </summary>
    [Serializable]
    public class Mp007ContactSpyFrameEvent : Mp007SpyFrameEvent
    {
        /// <summary>
        /// Type de l'interface
        /// </summary>
        public EMp007ContactInterface Interface { get; set; }

        /// <summary>
        /// Ctor
        /// </summary>
        public Mp007ContactSpyFrameEvent()
            : this(null)
        {
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public Mp007ContactSpyFrameEvent(Mp007SpyEventWithHeader spyEvent)
            : base(spyEvent)
        {
            // Swp is the default. It is replaced only when the source is itself a contact frame
            // event. Iso subclasses set Iso again in their own constructor body, which runs after
            // this one.
            Interface = EMp007ContactInterface.Swp;

            // Cas particulier ou l'on recupere des informations des 
            // event predecesseur
            if (spyEvent is Mp007ContactSpyFrameEvent spyFrameEvent)
                Interface = spyFrameEvent.Interface;
        }

        /// <summary>
        /// Affichage
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Name() throws for any interface outside Iso and Swp.
            return $"{base.ToString()}[INTERFACE:{Interface.Name()}]";
        }
    }


    /// <summary>
    /// Iso spy character event
    /// </summary>
    [Serializable]
    public class Mp007IsoSpyCharacterEvent : Mp007ContactSpyFrameEvent
    {
        /// <summary>
        /// Default ctor
        /// </summary>
        public Mp007IsoSpyCharacterEvent()
        {
            // The parameterless constructor reaches base(null), so Header, Sender and Type stay
            // Unknown and Interface is first set to Swp, then to Iso here.
            Character = 0;
            Parity = false;
            Interface = EMp007ContactInterface.Iso;
        }

        /// <summary>
        /// Copy ctor 
        /// </summary>
        /// <param name="spyEvent">Spy event to copy</param>
        public Mp007IsoSpyCharacterEvent(Mp007SpyFrameEvent spyEvent)
            : this()
        {
            // No null check is made, so spyEvent must not be null. Interface is not copied and
            // stays Iso.
            Header = spyEvent.Header;
            _bits = new StringBuilder(spyEvent.Bits);

            // Character, Parity and the dates are not copied; the caller must fill them after
            // construction.
            Sender = spyEvent.Sender;
            Type = spyEvent.Type;
        }


        /// <summary>
        /// Character decoded 
        /// </summary>
        /// <value>Decoded character value.</value>
        public byte Character { get; set; }

        /// <summary>
        /// Flag pour le parity on a utilisé un bool pour des raisons d'optimisation
        /// </summary>
        /// <value>Parity value.</value>
        public bool Parity { get; set; }

        /// <summary>
        /// L'entier 64bits est utilisé afin d'éviter
        /// les calculs de borrow/carry, first value 
        /// </summary>
        /// <value>Duration value.</value>
        public long Duration { get; set; }

        /// <summary>
        /// Start date tagged event.
        /// </summary>
        /// <value>StartDate value.</value>
        public long StartDate { get; set; }

        /// <summary>
        /// End date tagged event.
        /// </summary>
        /// <value>EndDate value.</value>
        public long EndDate { get; set; }

        /// <summary>
        /// Affichage
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Character prints as two uppercase hex digits; Duration is not shown.
            return $"{base.ToString()}[CHARACTER:{Character:X2}][PARITY:{Parity}][StartDate:{StartDate}][EndDate:{EndDate}]";
        }

    }

    /// <summary>
    /// Iso spy transition event
    /// </summary>
    [Serializable]
    public class Mp007IsoSpyTransitionEvent : Mp007ContactSpyFrameEvent
    {
        /// <summary>
        /// Default ctor
        /// </summary>
        public Mp007IsoSpyTransitionEvent()
        {
            // Every ISO transition is tagged Iso whatever source it was copied from.
            Name = EMp007IsoTransitionName.Unknown;
            Interface = EMp007ContactInterface.Iso;
        }

        /// <summary>
        /// Copy ctor 
        /// </summary>
        /// <param name="spyEvent">Spy event to copy</param>
        /// <param name="timeBase">Time base</param>
        public Mp007IsoSpyTransitionEvent(Mp007ContactSpyFrameEvent spyEvent, double timeBase)
            : this()
        {
            // With a null source, TimeBase keeps 0 rather than the value passed in.
            if (spyEvent == null)
                return;
            Header = spyEvent.Header;
            _bits = new StringBuilder(spyEvent.Bits);

            Sender = spyEvent.Sender;
            Type = spyEvent.Type;

            // TimeBase comes from the argument, not from the source event.
            TimeBase = timeBase;
        }

        /// <summary>
        /// Type de la transition de changement de contact
        /// </summary>
        /// <value>Name value.</value>
        public EMp007IsoTransitionName Name { get; set; }

        /// <summary>
        /// Time base value
        /// </summary>
        /// <value>Time base</value>
        public double TimeBase { get; set; }

        /// <summary>
        /// Date from beginning on the block
        /// </summary>
        /// <value>Date value.</value>
        public long Date { get; set; }

        /// <summary>
        /// Duration of the transition
        /// </summary>
        public long Duration { get; set; }


        /// <summary>
        /// Affichage
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return $"{base.ToString()}[NAME:{Name}][TIMEBASE:{TimeBase}][DATE:{Date}]";
        }
    }

    /// <summary>
    /// Iso spy clk changetransition event
    /// </summary>
    [Serializable]
    public class Mp007IsoSpyTransitionClkChangeEvent : Mp007IsoSpyTransitionEvent
    {
        /// <summary>
        /// Default ctor
        /// </summary>
        public Mp007IsoSpyTransitionClkChangeEvent()
        {
            // The clock change value starts at 0 until the decoder sets it.
            ClkChangeValue = 0;
        }

        /// <summary>
        /// Copy ctor 
        /// </summary>
        /// <param name="spyEvent">Spy event to copy</param>
        /// <param name="timeBase">Time base</param>
        public Mp007IsoSpyTransitionClkChangeEvent(Mp007IsoSpyTransitionEvent spyEvent, double timeBase)
            : this()
        {
            // A null source leaves the defaults, including TimeBase 0.
            if (spyEvent == null)
                return;
            Header = spyEvent.Header;
            _bits = new StringBuilder(spyEvent.Bits);

            Sender = spyEvent.Sender;
            Type = spyEvent.Type;

            TimeBase = timeBase;
        }

        /// <summary>
        /// Valeur du changement d'horloge
        /// </summary>
        /// <value>Clock change value.</value>
        public int ClkChangeValue { get; set; }

        /// <summary>
        /// Affichage
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // base.ToString() already prints NAME, TIMEBASE and DATE, so these fields appear twice
            // in the output.
            return $"{base.ToString()}[NAME:{Name}][TIMEBASE:{TimeBase}][DATE:{Date}][CLOCKCHANGE:{ClkChangeValue}]";
        }
    }


    /// <summary>
    /// Iso spy transition information frame event
    /// </summary>
    [Serializable]
    public class Mp007IsoSpyTransitionInfoFrame : Mp007IsoSpyTransitionEvent
    {
        /// <summary>
        /// Sets Name to Unknown and Interface to Iso through the base constructor; FrameInfo and
        /// Value keep their type defaults.
        /// </summary>
        public Mp007IsoSpyTransitionInfoFrame() : base()
        {
        }

        /// <summary>
        /// Copy ctor 
        /// </summary>
        /// <param name="spyEvent">Spy event to copy</param>
        /// <param name="timeBase">Time base</param>
        public Mp007IsoSpyTransitionInfoFrame(Mp007IsoSpyTransitionEvent spyEvent, double timeBase)
            : this()
        {
            // A null source leaves the defaults, including TimeBase 0.
            if (spyEvent == null)
                return;
            Header = spyEvent.Header;
            _bits = new StringBuilder(spyEvent.Bits);

            Sender = spyEvent.Sender;
            Type = spyEvent.Type;

            TimeBase = timeBase;
        }

        /// <summary>
        /// Type de corps de l'info frame
        /// </summary>
        /// <value>Frame info value.</value>
        public EMp007IsoInfoFrame FrameInfo { get; set; }

        /// <summary>
        /// Value within the info frame
        /// </summary>
        /// <value>Value</value>
        public double Value { get; set; }

        /// <summary>
        /// Affichage
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return $"{base.ToString()}[FRAME INFO:{FrameInfo}][VALUE:{Value}]";
        }
    }



    /// <summary>
    /// Swp spy character event
    /// </summary>
    [Serializable]
    public class Mp007SwpSpyCharacterEvent : Mp007ContactSpyFrameEvent
    {
        /// <summary>
        /// Default ctor
        /// </summary>
        public Mp007SwpSpyCharacterEvent()
        {
            // Swp characters have no parity field, unlike the ISO character event.
            Character = 0;
            Interface = EMp007ContactInterface.Swp;
        }

        /// <summary>
        /// Copy ctor 
        /// </summary>
        /// <param name="spyEvent">Spy event to copy</param>
        public Mp007SwpSpyCharacterEvent(Mp007ContactSpyFrameEvent spyEvent)
            : this()
        {
            // No null check is made, so spyEvent must not be null. The dates are filled later by
            // the block.
            Header = spyEvent.Header;
            _bits = new StringBuilder(spyEvent.Bits);

            Sender = spyEvent.Sender;
            Type = spyEvent.Type;
        }


        /// <summary>
        /// Character decoded 
        /// </summary>
        /// <value>Decoded character value.</value>
        public byte Character { get; set; }

        /// <summary>
        /// L'entier 64bits est utilisé afin d'éviter
        /// les calculs de borrow/carry, first value 
        /// </summary>
        /// <value>Duration value.</value>
        public long Duration { get; set; }

        /// <summary>
        /// Start date tagged event.
        /// </summary>
        /// <value>StartDate value.</value>
        public long StartDate { get; set; }

        /// <summary>
        /// End date tagged event.
        /// </summary>
        /// <value>EndDate value.</value>
        public long EndDate { get; set; }

        /// <summary>
        /// Affichage
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return $"{base.ToString()}[CHARACTER:{Character:X2}][StartDate:{StartDate}][EndDate:{EndDate}]";
        }
    }

    /// <summary>
    /// Swp spy transition event
    /// </summary>
    [Serializable]
    public class Mp007SwpSpyTransitionEvent : Mp007ContactSpyFrameEvent
    {
        /// <summary>
        /// Default ctor
        /// </summary>
        public Mp007SwpSpyTransitionEvent()
        {
            // Every SWP transition is tagged Swp.
            Name = EMp007SwpTransitionName.Unknown;
            Interface = EMp007ContactInterface.Swp;
        }

        /// <summary>
        /// Copy ctor 
        /// </summary>
        /// <param name="spyEvent">Spy event to copy</param>
        /// <param name="timeBase">Time base</param>
        public Mp007SwpSpyTransitionEvent(Mp007ContactSpyFrameEvent spyEvent, double timeBase)
            : this()
        {
            // A null source leaves the defaults, including TimeBase 0.
            if (spyEvent == null)
                return;
            Header = spyEvent.Header;
            _bits = new StringBuilder(spyEvent.Bits);

            Sender = spyEvent.Sender;
            Type = spyEvent.Type;

            TimeBase = timeBase;
        }


        /// <summary>
        /// Type de la transition de changement de contact
        /// </summary>
        /// <value>Name value.</value>
        public EMp007SwpTransitionName Name { get; set; }

        /// <summary>
        /// Time base value
        /// </summary>
        /// <value>Time base</value>
        public double TimeBase { get; set; }

        /// <summary>
        /// Date from beginning on the block
        /// </summary>
        /// <value>Date value.</value>
        public long Date { get; set; }

        /// <summary>
        /// Duration of the transition
        /// </summary>
        public long Duration { get; set; }


        /// <summary>
        /// Affichage
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return $"{base.ToString()}[NAME:{Name}][TIMEBASE:{TimeBase}][DATE:{Date}]";
        }
    }
}
