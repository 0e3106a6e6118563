namespace TelsaTra.Mp300Enum

{
    /// <summary>
    /// There is no member for zero, so a default or uninitialised value of this type matches no
    /// named trace kind.
    /// </summary>
    public enum EHdrTraceType
    {
        SpyEvents = 1,
        BurstCurrentMeasurement = 2,
        BurstVoltageMeasurement = 3
    }

    /// <summary>
    /// EndOfFile is fixed at 1, so Header and Event take the implicit values 2 and 3. Inserting a
    /// member before Measure would shift both of them away from the codes stored in files.
    /// </summary>
    public enum ERecordType
    {
        /// <summary>
        /// Set to -1 so it cannot collide with any code a file carries, which all start at 1.
        /// </summary>
        Unknown = -1,       //!< unknown record type

        /// <summary>
        /// Identifies the last record in a MP200/MP300 file.
        /// </summary>
        EndOfFile = 1,

        /// <summary>
        /// Identifies a Header record containing general informations about the recordered file.
        /// </summary>
        /// <remarks>
        /// A record with header type can occur only once at the beginning of
        /// an MP200/300 file. All header informations need to be set before recorded events can be shown on the fly.
        /// Events, measurements and datarate changes are stored in other records.
        /// </remarks>
        Header,

        /// <summary>
        /// Identifies an event record containing recordered events and datarate changes.
        /// </summary>
        Event,
        /// <summary>
        /// Value 4 has no member, so a record code of 4 casts to an unnamed value.
        /// </summary>
        Measure = 5,        //!< identifies a measure record containing recordered measures of curves like being recorded in JavaRec
        VccMeasure = 6,     //!< identifies a vcc measurement record
        RfMeasure = 7,      //!< identifies an rf measurement record
        VccMeasure2 = 8,    //!< identifies a vcc measurement record
    }

    /// <summary>
    /// Defines the datarates that can be recorded and send by MP300.
    /// </summary>
    public enum Enum_DataRates
    {
        /// <summary>
        /// These values are implicit, running from 0 to 20 in declaration order. PICC rates are 0
        /// to 6, PCD A rates are 7 to 13, vicinity rates are 14 to 17 and FeliCa and V3 rates 18 to
        /// 20, so new members must only be appended.
        /// </summary>
        PICC_106,           //!< ISO14443 PICC data rate 106
        PICC_212,           //!< ISO14443 PICC data rate 212
        PICC_424,           //!< ISO14443 PICC data rate 424
        PICC_848,           //!< ISO14443 PICC data rate 848
        PICC_1696,          //!< ISO14443 PICC data rate 1696
        PICC_3392,          //!< ISO14443 PICC data rate 3392
        PICC_6784,          //!< ISO14443 PICC data rate 6784
        PCD_A_106,          //!< ISO14443 PCD A data rate 106
        PCD_A_212,          //!< ISO14443 PCD A data rate 212
        PCD_A_424,          //!< ISO14443 PCD A data rate 424
        PCD_A_848,          //!< ISO14443 PCD A data rate 848
        PCD_A_1696,         //!< ISO14443 PCD A data rate 1696
        PCD_A_3392,         //!< ISO14443 PCD A data rate 3392
        PCD_A_6784,         //!< ISO14443 PCD A data rate 6784
        Vicinity_1_256,     //!< ISO15693 vicinity with 1 out of 256 modulation
        Vicinity_1_4,       //!< ISO15693 vicinity with 1 out of 4 modulation
        Vicinity_LowDataRate,   //!< ISO15693 vicinity low FSK data rate
        Vicinity_HighDataRate,  //!< ISO15693 vicinity high FSK data rate
        FeliCa_212,         //!< FeliCa data rate 212
        FeliCa_424,         //!< FeliCa data rate 424
        V3ASK_1696          //!< V3 ASK data rate 1696
    }

    /// <summary>
    /// The codes are explicit and sparse. For example, 0x03, 0x04, 0x0F to 0x12 and 0x1B to 0x1F
    /// have no member. Casting such a byte gives an unnamed value, for which Enum.IsDefined returns
    /// false.
    /// </summary>
    public enum Enum_MP300EventTypes
    {
        /// <summary>
        /// An error occurred which requires recording to be stopped
        /// </summary>
        ENV_ZERO = 0x00,
        /// <summary>
        /// The card is starting to create an RF field
        /// </summary>
        ENV_MODULATION_ON = 0x01,
        /// <summary>
        /// The card stopped to create an RF field
        /// </summary>
        ENV_MODULATION_OFF = 0x02,
        /// <summary>
        /// An external trigger input is starting to signal 
        /// </summary>
        ENV_TRIGGER_IN_ON = 0x05,
        /// <summary>
        /// An external trigger input stopped to signal
        /// </summary>
        ENV_TRIGGER_IN_Off = 0x06,
        /// <summary>
        /// Start of the carrier sense test (Equivalke to the SOF for PICC and PCD).
        /// </summary>
        ENV_FC_DETECT_ON = 0x07,
        /// <summary>
        /// End of the carrier sense test.
        /// </summary>
        ENV_FC_DETECT_OFF = 0x08,
        ENV_Z = 0x09,   //!< PCD: End of communication (logic '0' followed by continuous wave for > 1 sec and card requests communication)
        ENV_X = 0x0A,   //!< PICC: Received EMD
        ENV_Y2 = 0x0B,  //!< PCD: Card stays in idle state
        ENV_Y1 = 0x0C,  //!< PCD: AC activity
        ENV_COLLISION = 0x0D,   //!< End of frame time used for collision detection(PICC As well as PCD)
        ENV_D = 0x0E,       //!< PCD: Waiting for FDT_Card
        /// <summary>
        /// The codes jump here from 0x0E to 0x13.
        /// </summary>
        ENV_E = 0x13,   //!< PCD: FDT_Card violation
        ENV_F = 0x14,   //!< PCD: EOF succeeded
        /// <summary>
        /// Start of the anti-collision qualification test (only when recording card side).
        /// </summary>
        ENV_FS_DETECT_ON = 0x15,
        /// <summary>
        /// End of the anti-collision qualification test (only when recording card side).
        /// </summary>
        ENV_FS_DETECT_OFF = 0x16,
        ENV_START_BIT = 0x17,       //!< Start bit detected on card side (only when recording card side).
        /// <summary>
        /// PCD: Next character BPSK, PICC: Next character ASK only when data > 106kb
        /// </summary>
        ENV_PHASE_CHANGE = 0x18,
        /// <summary>
        /// A byte was transferred on card side (only when recording card side).
        /// </summary>
        ENV_CHAR = 0x19,
        ENV_SOF_B = 0x1A,   //!< PICC: Next character or EOF
        ENV_PICC_CHAR_AB = 0x20,    //!< PCD: Start bit or SLOT_MARKER (depends on data rate)
        ENV_PICC_START_CHAR_AB = 0x21,      //!< PCD: Character or EOF
        ENV_PCD_CHAR_F = 0x22,      //!< PICC: Subcarrier change OR all ten bytes transfered
        ENV_PCD_START_CHAR_F = 0x23,        //!< PICC: First character test 2 ISO14443-3:2000 ,7.1.1.13
        /// <summary>
        /// ISO15693 events occupy 0x30 to 0x3C, with 0x34, 0x36, 0x3A and 0x3B left unassigned.
        /// </summary>
        ENV_VICC_SOF = 0x30,        //!< Start of ISO15693 frame from the vicinity card.
        ENV_VICC_EOF = 0x31,        //!< End of ISO15693 frame from the vicinity card.
        ENV_VCD_SOF = 0x32,         //!< Start of ISO15693 frame from the vicinity reader.
        ENV_VCD_EOF = 0x33,         //!< End of ISO15693 frame from the vicinity card.
        /// <summary>
        /// An ISO15693 character was received from the vicinity reader (only when recording card side)
        /// </summary>
        ENV_VICC_CHAR = 0x35,
        /// <summary>
        /// An ISO15693 character was received from the vicinity card (only when recording reader side)
        /// </summary>
        ENV_VCD_CHAR = 0x37,
        /// <summary>
        /// The trigger out line is starting to signal.
        /// </summary>
        ENV_TRIGGER_OUT_ON = 0x38,
        /// <summary>
        /// The trigger out line stopped to signal.
        /// </summary>
        ENV_TRIGGER_OUT_OFF = 0x39,
        /// <summary>
        /// Start of a RF measurement with the MP300 density measurement or spectral Analyzer module.
        /// </summary>
        ENV_RF_MEAS_START = 0x3C
    }

    /// <summary>
    /// This enum has no member for zero, so its default value is unnamed. Codes 0x02 to 0x04 and
    /// 0x0B are unassigned.
    /// </summary>
    public enum Enum_MP300OutputEventTypes
    {
        /// <summary>
        /// A signal change occured on a line
        /// </summary>
        TRANSITION = 0x01,
        /// <summary>
        /// A sequeunce of events has been detected
        /// </summary>
        SEQUENCE = 0x05,
        /// <summary>
        /// A character start bit has been recordered
        /// </summary>
        CHARS_START_BIT = 0x06,
        /// <summary>
        /// Bytes have been transfered
        /// </summary>
        CHARS_BYTE_EXCHANGE = 0x07,
        /// <summary>
        /// A parity error occurred during byte transfere
        /// </summary>
        CHARS_PARITY_ERROR = 0x08,
        /// <summary>
        /// An ISO14443/ISO15693 frame has been terminated
        /// </summary>
        FRAME = 0x09,
        /// <summary>
        /// The external trigger input has been changed
        /// </summary>
        TRIGGER = 0x0A,
        /// <summary>
        /// The data rate has been changed
        /// </summary>
        DATA_RATE_CHANGED = 0x0C,
        /// <summary>
        /// The RF-peak has been detected (only when recording reader side)
        /// </summary>
        USER_EVENT = 0x0D,
        /// <summary>
        /// These two members carry the highest codes, 0x0E and 0x0F. A new code must be given an
        /// explicit value, or it would silently follow ERROR as 0x10.
        /// </summary>
        MEASUREMENT = 0x0E,
        ERROR = 0x0F
    }
}
